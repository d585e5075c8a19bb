namespace ClipperLib
{
    /// <summary>
    /// ClipType chooses the boolean operation applied between the subject and clip polygons.
    /// </summary>
    public enum ClipType { ctIntersection, ctUnion, ctDifference, ctXor };
    public enum PolyType { ptSubject, ptClip };
    //By far the most widely used winding rules for polygon filling are
    //EvenOdd & NonZero (GDI, GDI+, XLib, OpenGL, Cairo, AGG, Quartz, SVG, Gr32)
    //Others rules include Positive, Negative and ABS_GTR_EQ_TWO (only in OpenGL)
    //see http://glprogramming.com/red/chapter11.html
    public enum PolyFillType { pftEvenOdd, pftNonZero, pftPositive, pftNegative };

    public enum JoinType { jtSquare, jtRound, jtMiter };
    public enum EndType { etClosedPolygon, etClosedLine, etOpenButt, etOpenSquare, etOpenRound };

    /// <summary>
    /// esLeft and esRight are pinned to 0 and 1 so their numeric values stay fixed.
    /// </summary>
    internal enum EdgeSide { esLeft = 0, esRight = 1 };
    internal enum Direction { dRightToLeft = 0, dLeftToRight = 1 };
} //end ClipperLib namespace
