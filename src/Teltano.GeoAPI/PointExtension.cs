using System;
using System.Collections.Generic;
using System.Linq;
using DotSpatial.Topology;
using Point = Teltano.FieldData.Point;

namespace Teltano.GeoAPI
{
    //Geometry of WGS 84 points on a sphere of the mean Earth radius
    public static class PointExtension
    {
        public const double EarthRadius = 6371008.8;//metres

        public static Coordinate ToCoordinate(this Point point)
        {
            return new Coordinate(point.X, point.Y);
        }

        public static List<Coordinate> ToCoordinate(this List<Point> points)
        {
            return points.Select(ToCoordinate).ToList();
        }

        //Great-circle (haversine) distance in metres
        public static double Distance(Point a, Point b)
        {
            double lat1 = ToRadians(a.Y), lat2 = ToRadians(b.Y);
            double dLat = lat2 - lat1, dLon = ToRadians(b.X - a.X);
            double h = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(lat1) * Math.Cos(lat2) * Math.Pow(Math.Sin(dLon / 2), 2);
            return 2 * EarthRadius * Math.Asin(Math.Min(1, Math.Sqrt(h)));
        }

        //Metres along the points
        public static double Length(this List<Point> points)
        {
            double length = 0;
            for (var i = 1; i < points.Count; i++) { length += Distance(points[i - 1], points[i]); }
            return length;
        }

        //Hectares inside the points taken as a ring, on the sphere
        public static double Area(this List<Point> points)
        {
            double sum = 0;
            for (var i = 0; i < points.Count; i++)
            {
                var p1 = points[i];
                var p2 = points[(i + 1) % points.Count];
                sum += ToRadians(p2.X - p1.X) * (2 + Math.Sin(ToRadians(p1.Y)) + Math.Sin(ToRadians(p2.Y)));
            }
            return Math.Abs(sum) * EarthRadius * EarthRadius / 2 / 10000;
        }

        //Minimum spacing: the first point, each point at least that far from the last one kept, and the last point
        public static List<Point> Espacamento_Minimo(this List<Point> points, double metres)
        {
            var kept = new List<Point>();
            for (var i = 0; i < points.Count; i++)
            {
                if (kept.Count == 0 || i == points.Count - 1 || Distance(kept[kept.Count - 1], points[i]) >= metres)
                {
                    kept.Add(points[i]);
                }
            }
            return kept;
        }

        private static double ToRadians(double degrees)
        {
            return degrees * Math.PI / 180;
        }
    }
}
