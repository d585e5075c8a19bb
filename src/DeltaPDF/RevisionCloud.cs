/*
 * Builds revision-cloud outlines made of overlapping circles around polygon regions given as
 * Clipper integer paths. GetClouds grows the regions by the circle radius and merges overlaps.
 * GetCloud then walks each merged outline and places circle centres along it at a fixed spacing,
 * falling back to four circles around the vertex mean for short outlines. Each circle becomes a
 * 37-point polygon, all of them are unioned together, and outlines no longer than three circle
 * circumferences are dropped.
 */
using ClipperLib;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace PridaLor.DeltaPDF
{
    /// <summary>
    /// https://www.codeproject.com/Tips/598102/Closest-points-to-a-polygon-defined-by-coordinates
    /// </summary>
    internal class Circle
    {
        public PointF cen { get; set; }
        public float radius { get; set; }

        /// <summary>
        /// The radius is cut to an integer before doubling, so a radius of 2.6 gives a square of
        /// side 4.
        /// </summary>
        public Rectangle rect
        {
            get
            {
                // x,y = circle origin, rad = circle radius
                return new Rectangle((int)(cen.X - radius), (int)(cen.Y - radius), (int)radius * 2, (int)radius * 2);
            }
        }

        // Added because I'm sick of writing CLR.cen.X
        public float X
        {
            get
            {
                return cen.X;
            }
        }

        public float Y
        {
            get
            {
                return cen.Y;
            }
        }

        /// <summary>
        /// Blank Circle
        /// </summary>
        public Circle()
        {
            cen = new PointF();
            radius = 0;
        }

        /// <summary>
        /// pass a cen Point with an existing center
        /// </summary>
        /// <param name="center"></param>
        public Circle(PointF center)
        {
            cen = center;
        }

        /// <summary>
        /// pass a cen Point with center and radius
        /// </summary>
        /// <param name="center"></param>
        /// <param name="rad"></param>
        public Circle(PointF center, double rad)
        {
            cen = center;
            radius = Convert.ToSingle(rad);
        }

        /// <summary>
        /// pass x/y floats
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        public Circle(float x, float y, float rad)
        {
            cen = new PointF(x, y);
            radius = rad;
        }

        /// <summary>
        /// Pass doubles as converts
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        public Circle(double x, double y, double rad)
        {
            cen = new PointF(Convert.ToSingle(x), Convert.ToSingle(y));
            radius = Convert.ToSingle(rad);
        }

        /// <summary>
        /// distance to another circle
        /// </summary>
        /// <param name="circ"></param>
        /// <returns></returns>
        public double DistanceTo(Circle circ)
        {
            // Uses only the other circle's centre; the radii play no part.
            return DistanceTo(circ.cen);
        }

        /// <summary>
        /// distance to a point instead
        /// </summary>
        /// <param name="circ"></param>
        /// <returns></returns>
        public double DistanceTo(PointF circ)
        {
            double distX = circ.X - X;
            double distY = circ.Y - Y;
            return Math.Sqrt((distX * distX) + (distY * distY));
        }

        /// <summary>
        /// returns points converted to a polygon of 36 segments, centered on the circle's center
        /// </summary>
        /// <returns></returns>
        public List<PointF> AsPolygon()
        {
            // return points
            List<PointF> toret = new List<PointF>();

            // Points are built around the origin, and the circle's centre is added in the final
            // loop.
            List<PointF> pre_translate = new List<PointF>();

            // 360/36 = 10 degs in radians
            double ang = 10.0 * (Math.PI / 180.0);

            // store origin
            float ox = cen.X;
            float oy = cen.Y;

            // setup rad point
            PointF current = new PointF(radius, 0);
            pre_translate.Add(current);

            // double access
            double curx = current.X;
            double cury = current.Y;

            // loop rotate and store
            for (int n = 0; n < 36; n++)
            {
                // do math stuff
                double newx = (curx * Math.Cos(ang)) - (cury * Math.Sin(ang));
                // Rotates the previous point by 10 degrees about the origin, so after 36 steps the
                // last point is back at (radius, 0) up to rounding and the list holds 37 points.
                double newy = (cury * Math.Cos(ang)) + (curx * Math.Sin(ang));
                pre_translate.Add(new PointF(Convert.ToSingle(newx), Convert.ToSingle(newy)));

                //move it over
                curx = newx;
                cury = newy;
            }

            // loop translate and store
            foreach (PointF p in pre_translate)
            {
                // untranslate back to origin
                toret.Add(new PointF(p.X + ox, p.Y + oy));
            }
            return toret;
        }
    }

    internal static class RevisionCloud
    {
        /// <summary>
        /// Perimeter of a closed polygon: starting from the last vertex makes the first step the
        /// closing edge, so a unit square gives 4. An empty array fails on the first index.
        /// </summary>
        public static double GetPolyLength(System.Drawing.PointF[] poly)
        {
            double d = 0;
            var prev = poly[poly.Length - 1];
            for (var i = 0; i < poly.Length; i++)
            {
                var point = poly[i];
                var dx = point.X - prev.X;
                var dy = point.Y - prev.Y;
                d += Math.Sqrt((dx * dx) + (dy * dy));
                prev = point;
            }
            return d;
        }

        public static System.Drawing.PointF FindCentroid(System.Drawing.PointF[] poly)
        {
            // Mean of the vertices, not the area centroid; the square (0,0), (10,0), (10,10),
            // (0,10) gives (5,5).
            return new System.Drawing.PointF(poly.Sum(x => x.X) / poly.Length, poly.Sum(x => x.Y) / poly.Length);
        }

        public static System.Drawing.PointF[] GenMinCloud(Double radius, Double delta, System.Drawing.PointF center)
        {
            List<PointF> arc = new List<PointF>();
            double halfDelta = delta / 2;
            // Half-side of the square whose corners get the four circles. With radius 10 and delta
            // 17 this is sqrt(100 - 72.25) ≈ 5.27, so the centres sit at ±5.27 from the centre on
            // each axis.
            Single side = Convert.ToSingle(Math.Sqrt((radius * radius) - (halfDelta * halfDelta)));

            arc.Add(new PointF(center.X - side, center.Y - side));
            arc.Add(new PointF(center.X + side, center.Y - side));
            arc.Add(new PointF(center.X + side, center.Y + side));
            arc.Add(new PointF(center.X - side, center.Y + side));
            return arc.ToArray();
        }

        public static List<List<IntPoint>> GetClouds(List<List<IntPoint>> FirstSolution, double radius)
        {
            List<List<Circle>> cloudCircles = new List<List<Circle>>();
            List<List<IntPoint>> distorted = new List<List<IntPoint>>();
            // Miter limit 2 and arc tolerance 0.25; offsetting by radius grows each region outward
            // by one radius, so circles centred on the grown outline reach back to the original
            // edge.
            ClipperOffset co = new ClipperOffset(2, 0.25);
            co.AddPaths(FirstSolution, JoinType.jtMiter, EndType.etClosedPolygon);
            co.Execute(ref distorted, radius);
            Clipper clip = new Clipper(0);
            // The non-zero union merges grown regions that now overlap into single outlines.
            clip.AddPaths(distorted, PolyType.ptSubject, true);

            List<List<IntPoint>> Solution = new List<List<IntPoint>>();

            //closed: print out everything including crossovers
            clip.Execute(ClipType.ctUnion, Solution, PolyFillType.pftNonZero, PolyFillType.pftNonZero);

            //for each region we get circles
            foreach (var region in Solution)
            {
                // Clipper's integer coordinates become floats for the circle walk.
                var points = region.Select(ip => new System.Drawing.PointF(ip.X, ip.Y)).ToArray();
                var newCloudCircles = GetCloud(points, radius);
                // Regions that yield no circles are left out, and when none are left the result is
                // empty.
                if (newCloudCircles.Count > 0)
                {
                    cloudCircles.Add(newCloudCircles);
                }
            }
            if (cloudCircles.Count == 0)
            {
                return new List<List<IntPoint>>();
            }
            List<List<IntPoint>> resultRaw = new List<List<IntPoint>>();
            //for each cloud below, union all of its elements
            foreach (var cloud in cloudCircles)
            {
                foreach (Circle elem in cloud)
                {
                    // The clipper still holds the grown regions added before the first Execute, so
                    // the second union covers them together with every circle polygon of every
                    // cloud.
                    clip.AddPath(elem.AsPolygon().Select(ip => new IntPoint(ip.X, ip.Y)).ToList(), PolyType.ptSubject, true);
                }
            }

            clip.Execute(ClipType.ctUnion, resultRaw, PolyFillType.pftNonZero, PolyFillType.pftNonZero);

            List<List<IntPoint>> longOutlines = new List<List<IntPoint>>();
            // Outlines at most three circumferences (6πr) long are dropped; with radius 10 the
            // limit is about 188.5.
            double filterLength = (2 * Math.PI * radius) * (3);

            foreach (var elem in resultRaw)
            {
                var length = GetPolyLength(elem.Select(ip => new System.Drawing.PointF(ip.X, ip.Y)).ToArray());
                if (length > filterLength)
                {
                    longOutlines.Add(elem);
                }
            }

            return longOutlines;
        }

        public static List<Circle> GetCloud(System.Drawing.PointF[] poly, double radius)
        {
            List<Circle> circles = new List<Circle>();

            double ArcOverlapPercent = 0.85;
            // An overlap factor of 0.85 puts neighbouring centres 1.7 radii apart, so circles of
            // radius 10 sit 17 apart.
            var delta = 2 * radius * ArcOverlapPercent;
            var minLength = delta * 4;

            // An outline no longer than four spacings (68 for radius 10) gets the four-circle
            // cluster around its vertex mean instead.
            if (GetPolyLength(poly) <= minLength)
            {
                PointF[] points = GenMinCloud(radius, delta, FindCentroid(poly));
                for (int i = 0; i < points.Length; i++)
                {
                    circles.Add(new Circle(points[i], radius));
                }
            }
            else
            {
                Double exRad = 0;
                // exRad carries how far along the next edge the next circle goes; the walk starts
                // on the closing edge from the last vertex.
                var prevPoint = poly[poly.Length - 1];
                for (int i = 0; i < poly.Length; i++)
                {
                    var point = poly[i];
                    var dx = point.X - prevPoint.X;
                    var dy = point.Y - prevPoint.Y;
                    Single segLength = Convert.ToSingle(Math.Sqrt((dx * dx) + (dy * dy)));
                    // Unit direction of the edge, so a point at distance t along it is prevPoint
                    // plus t times this vector.
                    dx = dx / segLength;
                    dy = dy / segLength;

                    double addRad = exRad;

                    // The next circle falls on this edge but within its last tenth of delta. It is
                    // placed anyway, and the one after it, delta further on, carries to the next
                    // edge.
                    if (exRad > 0 && exRad < segLength && exRad + (0.1 * delta) > segLength)
                    {
                        circles.Add(new Circle(prevPoint.X + (exRad * dx), prevPoint.Y + (exRad * dy), radius));
                        exRad = exRad - segLength + delta;
                        prevPoint = point;
                    }
                    else
                    {
                        // The next circle lies beyond this whole edge, so the edge is skipped and
                        // its length is taken off the carried distance.
                        if (exRad > 0 && exRad + (0.1 * delta) > segLength)
                        {
                            exRad = exRad - segLength;
                            prevPoint = point;
                            continue;
                        }

                        // Places circles every delta along the edge while each stays more than a
                        // tenth of delta short of its end; exRad keeps the offset of the last one
                        // placed.
                        while ((addRad + (0.1 * delta)) < segLength)
                        {
                            circles.Add(new Circle(prevPoint.X + (addRad * dx), prevPoint.Y + (addRad * dy), radius));
                            exRad = addRad;
                            addRad += delta;
                        }

                        // Carries the remainder across the corner: with delta 17 on a 40-long edge
                        // starting at 0, circles go at 0, 17 and 34, and the next goes 17 - (40 -
                        // 34) = 11 into the following edge.
                        exRad = delta - (segLength - exRad);
                        prevPoint = point;
                    }
                }
            }
            return circles;
        }
    }
}
