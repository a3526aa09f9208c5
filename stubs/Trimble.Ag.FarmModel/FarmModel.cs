// Replacement for Trimble.Ag.FarmModel, Trimble's farm data SDK, which no registry here serves:
// only the members Teltano.TRIMBLE calls. TMXWriter and TMXReader keep the summary as plain XML
// in <output>/AgData/AgData.xml, not in Trimble's own TMX files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Trimble.Ag.FarmModel.Guidance;
using Trimble.Ag.FarmModel.Spatial;

namespace Trimble.Ag.FarmModel
{
    public abstract class Entity
    {
        protected Entity(string key)
        {
            Key = key;
        }

        public string Key { get; }
        public string Name { get; set; }
        public DateTime UpdatedUTC { get; set; }
        public bool IsDeleted { get; set; }
    }

    public class Summary : IDisposable
    {
        public List<Client> Clients { get; } = new List<Client>();
        public List<Farm> Farms { get; } = new List<Farm>();
        public List<Field> Fields { get; } = new List<Field>();

        //Lets go of what it holds, so that it can be filled again
        public void Dispose()
        {
            Clients.Clear();
            Farms.Clear();
            Fields.Clear();
        }
    }

    public class Client : Entity
    {
        public Client(string key) : base(key) { }
    }

    public class Farm : Entity
    {
        public Farm(string key) : base(key) { }

        public Client Client { get; set; }
    }

    public class Field : Entity
    {
        public Field(string key) : base(key) { }

        public Farm Farm { get; set; }
        public List<Landmark> Landmarks { get; } = new List<Landmark>();
        public List<PatternGroup> GuidanceGroups { get; } = new List<PatternGroup>();
        public MultiPolygon Boundary { get; set; } = new MultiPolygon();
        public DateTime BoundaryUpdatedUTC { get; set; }
    }

    public enum LandmarkType { Boundary, IrregularAreaUnharvestable, IrregularAreaPassable, TrailRecording, Marker }

    public class Landmark : Entity
    {
        public Landmark(string key) : base(key) { }

        public Geometry Geometry { get; set; }
        public LandmarkType Type { get; set; }
    }
}

namespace Trimble.Ag.FarmModel.Guidance
{
    public abstract class Pattern : Entity
    {
        protected Pattern(string key) : base(key) { }
    }

    public class Curve : Pattern
    {
        public Curve(string key) : base(key) { }

        public List<Point> Points { get; } = new List<Point>();
    }

    public class ABLine : Pattern
    {
        public ABLine(string key) : base(key) { }

        public Point A { get; set; }
        public Point B { get; set; }
    }

    public class PatternGroup : Entity
    {
        public PatternGroup(string key, IEnumerable<Pattern> patterns) : base(key)
        {
            if (patterns != null) { Patterns.AddRange(patterns); }
        }

        public List<Pattern> Patterns { get; } = new List<Pattern>();
    }
}

namespace Trimble.Ag.FarmModel.Spatial
{
    public abstract class Geometry { }

    public class Point : Geometry
    {
        public Point(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }
    }

    public class Line : Geometry
    {
        public Line() { }

        public Line(IEnumerable<Point> points)
        {
            Points.AddRange(points);
        }

        public List<Point> Points { get; } = new List<Point>();

        public void Add(Point point)
        {
            Points.Add(point);
        }
    }

    public class Polygon : Geometry
    {
        public List<Line> Rings { get; } = new List<Line>();

        public void Add(Line ring)
        {
            Rings.Add(ring);
        }
    }

    public class MultiPolygon : List<Polygon> { }
}

namespace Trimble.Ag.FarmModel.Extensions.DefaultValueExtensions
{
    public static class DefaultValues
    {
        //A new landmark or pattern: named after its key, updated now, not deleted
        public static void SetDefaultValues(this Entity entity)
        {
            entity.Name = entity.Key;
            entity.UpdatedUTC = DateTime.UtcNow;
            entity.IsDeleted = false;
        }
    }
}

namespace Trimble.Ag.FarmModel.TMX
{
    public class TMXWriter
    {
        //Writes what is not deleted
        public void WriteFiles(Summary summary, string outputPath)
        {
            var folder = Directory.CreateDirectory(Path.Combine(outputPath, "AgData"));
            new XElement("AgData",
                summary.Clients.Where(Kept).Select(c => Write("Client", c)),
                summary.Farms.Where(Kept).Select(f => Write("Farm", f, new XAttribute("Client", f.Client.Key))),
                summary.Fields.Where(Kept).Select(f => Write("Field", f,
                    new XAttribute("Farm", f.Farm.Key),
                    new XAttribute("BoundaryUpdatedUTC", f.BoundaryUpdatedUTC),
                    new XElement("Boundary", f.Boundary.Select(Write)),
                    f.Landmarks.Where(Kept).Select(l => Write("Landmark", l, new XAttribute("Type", l.Type), Write(l.Geometry))),
                    f.GuidanceGroups.Where(Kept).Select(g => Write("PatternGroup", g, g.Patterns.Where(Kept).Select(Write))))))
                .Save(Path.Combine(folder.FullName, TMXReader.FileName));
        }

        private static bool Kept(Entity entity)
        {
            return !entity.IsDeleted;
        }

        private static XElement Write(string name, Entity entity, params object[] content)
        {
            return new XElement(name, new XAttribute("Key", entity.Key), new XAttribute("Name", entity.Name),
                new XAttribute("UpdatedUTC", entity.UpdatedUTC), content);
        }

        private static XElement Write(Pattern pattern)
        {
            if (pattern is Curve curve) { return Write("Curve", curve, curve.Points.Select(Write)); }
            var ab = (ABLine)pattern;
            return Write("ABLine", ab, Write(ab.A), Write(ab.B));
        }

        private static XElement Write(Geometry geometry)
        {
            if (geometry is Point p) { return new XElement("Point", new XAttribute("X", p.X), new XAttribute("Y", p.Y)); }
            if (geometry is Line l) { return new XElement("Line", l.Points.Select(Write)); }
            return new XElement("Polygon", ((Polygon)geometry).Rings.Select(Write));
        }
    }

    public class TMXReader
    {
        internal const string FileName = "AgData.xml";
        private string _file;

        public bool ValidateFolder(string agDataPath)
        {
            _file = Path.Combine(agDataPath, FileName);
            return File.Exists(_file);
        }

        public void ReadFiles(Summary summary)
        {
            if (!File.Exists(_file)) { return; }
            var root = XElement.Load(_file);
            foreach (var x in root.Elements("Client"))
            {
                summary.Clients.Add(Read(new Client(Key(x)), x));
            }
            foreach (var x in root.Elements("Farm"))
            {
                var farm = Read(new Farm(Key(x)), x);
                farm.Client = summary.Clients.First(c => c.Key == (string)x.Attribute("Client"));
                summary.Farms.Add(farm);
            }
            foreach (var x in root.Elements("Field"))
            {
                var field = Read(new Field(Key(x)), x);
                field.Farm = summary.Farms.First(f => f.Key == (string)x.Attribute("Farm"));
                field.BoundaryUpdatedUTC = (DateTime)x.Attribute("BoundaryUpdatedUTC");
                field.Boundary.AddRange(x.Element("Boundary").Elements().Select(g => (Polygon)ReadGeometry(g)));
                foreach (var l in x.Elements("Landmark"))
                {
                    var landmark = Read(new Landmark(Key(l)), l);
                    landmark.Type = Enum.Parse<LandmarkType>((string)l.Attribute("Type"));
                    landmark.Geometry = ReadGeometry(l.Elements().First());
                    field.Landmarks.Add(landmark);
                }
                field.GuidanceGroups.AddRange(x.Elements("PatternGroup").Select(g => Read(new PatternGroup(Key(g), g.Elements().Select(ReadPattern)), g)));
                summary.Fields.Add(field);
            }
        }

        private static string Key(XElement x)
        {
            return (string)x.Attribute("Key");
        }

        private static T Read<T>(T entity, XElement x) where T : Entity
        {
            entity.Name = (string)x.Attribute("Name");
            entity.UpdatedUTC = (DateTime)x.Attribute("UpdatedUTC");
            return entity;
        }

        private static Pattern ReadPattern(XElement x)
        {
            var points = x.Elements().Select(p => (Point)ReadGeometry(p)).ToList();
            if (x.Name == "Curve")
            {
                var curve = Read(new Curve(Key(x)), x);
                curve.Points.AddRange(points);
                return curve;
            }
            return Read(new ABLine(Key(x)) { A = points[0], B = points[1] }, x);
        }

        private static Geometry ReadGeometry(XElement x)
        {
            if (x.Name == "Point") { return new Point((double)x.Attribute("X"), (double)x.Attribute("Y")); }
            if (x.Name == "Line") { return new Line(x.Elements().Select(p => (Point)ReadGeometry(p))); }
            var polygon = new Polygon();
            foreach (var ring in x.Elements()) { polygon.Add((Line)ReadGeometry(ring)); }
            return polygon;
        }
    }
}
