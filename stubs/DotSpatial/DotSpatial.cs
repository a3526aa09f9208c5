// Replacement for DotSpatial (Data, Topology, Projections), which no registry here serves:
// only the members Teltano.TRIMBLE calls. FeatureSet.SaveAs writes real shapefiles
// (.shp, .shx, .dbf, .prj) through NetTopologySuite.IO.Esri.Shapefile.
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using DotSpatial.Projections;
using DotSpatial.Topology;
using NetTopologySuite.Features;
using NetTopologySuite.IO.Esri;
using Nts = NetTopologySuite.Geometries;

namespace DotSpatial.Topology
{
    public class Coordinate
    {
        public Coordinate() : this(double.NaN, double.NaN) { }

        public Coordinate(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }
    }

    public abstract class Geometry
    {
        protected Geometry(IEnumerable<Coordinate> coordinates)
        {
            Coordinates = coordinates.ToList();
        }

        public List<Coordinate> Coordinates { get; }
    }

    public class Point : Geometry
    {
        public Point(Coordinate coordinate) : base(new[] { coordinate }) { }
    }

    public class LineString : Geometry
    {
        public LineString(IEnumerable<Coordinate> coordinates) : base(coordinates) { }
    }

    public class Polygon : Geometry
    {
        public Polygon(IEnumerable<Coordinate> coordinates) : base(coordinates) { }
    }
}

namespace DotSpatial.Projections
{
    public class ProjectionInfo
    {
        public ProjectionInfo(string wkt)
        {
            Wkt = wkt;
        }

        public string Wkt { get; }
    }

    public static class KnownCoordinateSystems
    {
        public static class Geographic
        {
            public static class World
            {
                public static readonly ProjectionInfo WGS1984 = new ProjectionInfo(
                    "GEOGCS[\"GCS_WGS_1984\",DATUM[\"D_WGS_1984\",SPHEROID[\"WGS_1984\",6378137.0,298.257223563]],PRIMEM[\"Greenwich\",0.0],UNIT[\"Degree\",0.0174532925199433]]");
            }
        }
    }
}

namespace DotSpatial.Data
{
    public enum FeatureType { Point, Line, Polygon }

    public enum CoordinateType { Regular }

    public class Feature
    {
        public Feature(Geometry geometry, DataRow dataRow)
        {
            Geometry = geometry;
            DataRow = dataRow;
        }

        public Geometry Geometry { get; }
        public DataRow DataRow { get; }
    }

    public interface IFeatureSet
    {
        CoordinateType CoordinateType { get; set; }
        DataTable DataTable { get; }
        List<Feature> Features { get; }
        ProjectionInfo Projection { get; set; }
        Feature AddFeature(Geometry geometry);
        void SaveAs(string fileName, bool overwrite);
    }

    public class FeatureSet : IFeatureSet
    {
        public FeatureSet(FeatureType featureType)
        {
            FeatureType = featureType;
        }

        public FeatureType FeatureType { get; }
        public CoordinateType CoordinateType { get; set; }
        public DataTable DataTable { get; } = new DataTable();
        public List<Feature> Features { get; } = new List<Feature>();
        public ProjectionInfo Projection { get; set; }

        //The feature's attributes are a new row of DataTable
        public Feature AddFeature(Geometry geometry)
        {
            var row = DataTable.NewRow();
            DataTable.Rows.Add(row);
            var feature = new Feature(geometry, row);
            Features.Add(feature);
            return feature;
        }

        public void SaveAs(string fileName, bool overwrite)
        {
            if (!overwrite && File.Exists(fileName)) { throw new IOException(fileName + " already exists"); }
            var features = Features.Select(f => new NetTopologySuite.Features.Feature(ToNts(f.Geometry), Attributes(f.DataRow)));
            Shapefile.WriteAllFeatures(features, fileName, Projection?.Wkt);
        }

        private static AttributesTable Attributes(DataRow row)
        {
            var attributes = new AttributesTable();
            foreach (DataColumn column in row.Table.Columns) { attributes.Add(column.ColumnName, row[column]); }
            return attributes;
        }

        private static Nts.Geometry ToNts(Geometry geometry)
        {
            var coordinates = geometry.Coordinates.Select(c => new Nts.Coordinate(c.X, c.Y)).ToList();
            if (geometry is Point) { return new Nts.Point(coordinates[0]); }
            if (geometry is LineString) { return new Nts.LineString(coordinates.ToArray()); }
            if (!coordinates[0].Equals2D(coordinates[coordinates.Count - 1])) { coordinates.Add(coordinates[0].Copy()); }//close the ring
            return new Nts.Polygon(new Nts.LinearRing(coordinates.ToArray()));
        }
    }
}
