// Stand-in for ClipperLib (Clipper 6 classes, not served): IntPoint, ClipperOffset and Clipper as RevisionCloud uses them, handing the work on to Clipper2 1.5.4.
using System;
using System.Collections.Generic;
using System.Linq;
using C2 = Clipper2Lib;

namespace ClipperLib
{
    /// <summary>
    /// A point in whole units; doubles are rounded to the nearest whole number.
    /// </summary>
    public struct IntPoint
    {
        public long X;
        public long Y;

        public IntPoint(double x, double y)
        {
            X = (long)Math.Round(x);
            Y = (long)Math.Round(y);
        }
    }

    internal static class PathConverter
    {
        public static C2.Path64 ToPath64(List<IntPoint> path)
        {
            return new C2.Path64(path.Select(p => new C2.Point64(p.X, p.Y)));
        }

        public static List<List<IntPoint>> FromPaths64(C2.Paths64 paths)
        {
            return paths.Select(path => path.Select(p => new IntPoint(p.X, p.Y)).ToList()).ToList();
        }
    }

    /// <summary>
    /// Grows (or shrinks) polygons by a distance.
    /// </summary>
    public class ClipperOffset
    {
        private readonly C2.ClipperOffset offset;

        public ClipperOffset(double miterLimit, double arcTolerance)
        {
            offset = new C2.ClipperOffset(miterLimit, arcTolerance, false, false);
        }

        public void AddPaths(List<List<IntPoint>> paths, JoinType joinType, EndType endType)
        {
            var join = joinType == JoinType.jtMiter ? C2.JoinType.Miter : joinType == JoinType.jtRound ? C2.JoinType.Round : C2.JoinType.Square;
            // EndType lists the same five ends in Clipper2's order (closed polygon, closed line,
            // butt, square, round).
            offset.AddPaths(new C2.Paths64(paths.Select(PathConverter.ToPath64)), join, (C2.EndType)endType);
        }

        public void Execute(ref List<List<IntPoint>> solution, double delta)
        {
            var result = new C2.Paths64();
            offset.Execute(delta, result);
            solution = PathConverter.FromPaths64(result);
        }
    }

    /// <summary>
    /// Boolean operations on polygons. Paths stay added after Execute, so a later Execute
    /// includes them again.
    /// </summary>
    public class Clipper
    {
        private readonly C2.Clipper64 clipper = new C2.Clipper64();

        /// <summary>
        /// The init options (reverse solution, strictly simple, preserve collinear) are not
        /// offered; RevisionCloud passes 0.
        /// </summary>
        public Clipper(int initOptions)
        {
        }

        public void AddPath(List<IntPoint> path, PolyType polyType, bool closed)
        {
            var path64 = PathConverter.ToPath64(path);
            if (!closed)
                clipper.AddOpenSubject(path64);
            else if (polyType == PolyType.ptSubject)
                clipper.AddSubject(path64);
            else
                clipper.AddClip(path64);
        }

        public void AddPaths(List<List<IntPoint>> paths, PolyType polyType, bool closed)
        {
            foreach (var path in paths)
                AddPath(path, polyType, closed);
        }

        /// <summary>
        /// Clipper2 fills subject and clip by one rule, so the subject's rule is used (the fill
        /// rules are listed in the same order).
        /// </summary>
        public void Execute(ClipType clipType, List<List<IntPoint>> solution, PolyFillType subjFillType, PolyFillType clipFillType)
        {
            var result = new C2.Paths64();
            // Clipper2's ClipType starts with NoClip; the four operations follow in the same order.
            clipper.Execute((C2.ClipType)((int)clipType + 1), (C2.FillRule)subjFillType, result);
            solution.Clear();
            solution.AddRange(PathConverter.FromPaths64(result));
        }
    }
}
