/*
 * Runs TRIMBLE_EXPORT end to end, reading shapefiles back through NetTopologySuite and the AgData
 * summary through the stub TMXReader. The licence stub always refuses, so every export test first
 * forces the exporter's authorized flag on by reflection. Parallel runs are switched off for the
 * whole assembly because one test changes the process-wide current directory and writes a config
 * file at a fixed path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NetTopologySuite.IO.Esri;
using Teltano.FieldData;
using Teltano.TRIMBLE;
using Trimble.Ag.FarmModel;
using Trimble.Ag.FarmModel.TMX;
using Xunit;
using Field = Teltano.FieldData.Field;
using Point = Teltano.FieldData.Point;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Teltano.TRIMBLE.Tests
{
    public class ExportTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test writes into its own fresh
        /// temporary folder.
        /// </summary>
        private readonly string _output = Directory.CreateTempSubdirectory().FullName;

        //Tests begin behind the licence: only the test sets authorized
        private TRIMBLE_EXPORT Exporter(string output)
        {
            // The constructor runs the licence check, which the stub fails. The flag can only be
            // set after construction, otherwise the constructor would leave it false again.
            var exporter = new TRIMBLE_EXPORT("secret", output);
            typeof(TRIMBLE_EXPORT).GetProperty("authorized").SetValue(exporter, true);
            return exporter;
        }

        /// <summary>
        /// Gives four corners in degrees, counter-clockwise from (x, y), without repeating the
        /// first point. Side 0.01 is roughly a kilometre.
        /// </summary>
        private static List<Point> Ring(double x, double y, double side)
        {
            return new List<Point> { new Point(x, y), new Point(x + side, y), new Point(x + side, y + side), new Point(x, y + side) };
        }

        /// <summary>
        /// Puts every item inside the outer ring at -47, -22: a passable internal boundary (Road),
        /// an unpassable one (Lake), an external and an internal headland, one AB curve, one AB
        /// line, two unnamed adaptive curves in groups 01 and 02, and one flag.
        /// </summary>
        private static Field FullField()
        {
            var field = new Field { ClientName = "Client", FarmName = "Farm", FieldName = "Field" };
            field.Boundaries.Add(new Boundary { Name = "Outer", Type = Boundary.BoundaryType.External, Points = Ring(-47, -22, 0.01) });
            field.Boundaries.Add(new Boundary { Name = "Road", Type = Boundary.BoundaryType.Internal, Passable = true, Points = Ring(-46.998, -21.998, 0.001) });
            field.Boundaries.Add(new Boundary { Name = "Lake", Type = Boundary.BoundaryType.Internal, Points = Ring(-46.995, -21.995, 0.001) });
            field.Headlands.Add(new Headland { Name = "Head", Type = Boundary.BoundaryType.External, Points = Ring(-46.9995, -21.9995, 0.009) });
            field.Headlands.Add(new Headland { Name = "Around lake", Type = Boundary.BoundaryType.Internal, Points = Ring(-46.9951, -21.9951, 0.0012) });
            field.ABCurves.Add(new ABCurve { Name = "Curve", Points = { new Point(-46.999, -21.998), new Point(-46.995, -21.997), new Point(-46.991, -21.998) } });
            field.ABLines.Add(new ABLine { Name = "AB", A = new Point(-46.999, -21.999), B = new Point(-46.999, -21.998) });
            field.Adaptives.Add(new AdaptiveCurve { Group = "01", Points = { new Point(-46.999, -21.996), new Point(-46.991, -21.996) } });
            field.Adaptives.Add(new AdaptiveCurve { Group = "02", Points = { new Point(-46.999, -21.994), new Point(-46.991, -21.994) } });
            field.Flags.Add(new Flag { Name = "Rock", Point = new Point(-46.996, -21.996) });
            return field;
        }

        private static List<NetTopologySuite.Features.Feature> Read(params string[] path)
        {
            return Shapefile.ReadAllFeatures(Path.Combine(path)).ToList();
        }

        private static List<object> Column(List<NetTopologySuite.Features.Feature> features, string name)
        {
            return features.Select(f => f.Attributes[name]).ToList();
        }

        /// <summary>
        /// The result of ValidateFolder is ignored. ReadFiles returns without reading when
        /// AgData.xml is missing, so an absent export shows up as an empty summary.
        /// </summary>
        private static Summary ReadAgData(string output)
        {
            var summary = new Summary();
            var reader = new TMXReader();
            reader.ValidateFolder(Path.Combine(output, "AgData"));
            reader.ReadFiles(summary);
            return summary;
        }

        [Fact]
        public void WithoutLicenceNothingIsExported()
        {
            var exporter = new TRIMBLE_EXPORT("secret", _output);

            Assert.False(exporter.authorized);
            Assert.False(exporter.Export_Trimble(new List<Field> { FullField() }, TRIMBLE_EXPORT.TrimbleFormat.Both));
            // The stub's refusal message includes the feature name, so this checks that the
            // exporter asks for TRIMBLE-EXP.
            Assert.Contains("TRIMBLE-EXP", exporter._exception.Message);
            Assert.Empty(Directory.GetFileSystemEntries(_output));
        }

        [Fact]
        public void AgGPSWritesEachKindAsShapefile()
        {
            Assert.True(Exporter(_output).Export_Trimble(new List<Field> { FullField() }, TRIMBLE_EXPORT.TrimbleFormat.AgGPS));

            var dir = Path.Combine(_output, "AgGPS", "Data", "Client", "Farm", "Field");
            var swaths = Read(dir, "Swaths.shp");
            // The curve comes before the line in Swaths, and the Ids below follow that same order.
            Assert.Equal(new object[] { "Curve", "AB" }, Column(swaths, "Name"));
            Assert.Equal(new[] { 1, 0 }, Column(swaths, "Id").Select(Convert.ToInt32));
            // One degree on the sphere is π·6371008.8/180 ≈ 111195.08 m, so 0.001 degree gives
            // 111.195 m to two decimals.
            Assert.Equal(111.195, Convert.ToDouble(swaths[1].Attributes["Length"]), 2);//0.001 degree of latitude
            var boundaries = Read(dir, "Boundary.shp");
            // Boundary.shp holds the external boundary and both headlands. The two internal
            // boundaries go to AreaFeature instead.
            Assert.Equal(new object[] { "Outer", "Head", "Around lake" }, Column(boundaries, "Name"));
            Assert.True(Convert.ToDouble(boundaries[0].Attributes["Area"]) > 0);
            var areas = Read(dir, "AreaFeature.shp");
            // The Ids are asserted in the order Road, then Lake.
            Assert.Equal(new[] { 2513, -501 }, Column(areas, "Id").Select(Convert.ToInt32));
            var flags = Read(dir, "PointFeature.shp");
            Assert.Equal(3000, Convert.ToInt32(flags.Single().Attributes["Id"]));
            // The flag's Latitude attribute carries its Y value.
            Assert.Equal(-21.996, Convert.ToDouble(flags[0].Attributes["Latitude"]), 6);
            var lines = Read(dir, "LineFeature.shp");
            // The two adaptive curves have no Name set, yet both are written under the name
            // "Line".
            Assert.Equal(new[] { 1517, 1527 }, Column(lines, "Id").Select(Convert.ToInt32));
            Assert.Equal(new object[] { "Line", "Line" }, Column(lines, "Name"));
            // The .prj file carries the WGS 1984 text from the feature set's projection.
            Assert.Contains("WGS_1984", File.ReadAllText(Path.Combine(dir, "LineFeature.prj")));
            Assert.True(File.Exists(Path.Combine(dir, "-46.99900E-21.99800N600H.pos")));
            Assert.True(Directory.Exists(Path.Combine(dir, "Executado")));
            // The AgGPS format alone writes no AgData folder.
            Assert.False(Directory.Exists(Path.Combine(_output, "AgData")));
        }

        [Fact]
        public void AgDataReplacesTheFieldsEarlierItems()
        {
            var exporter = Exporter(_output);
            var field = FullField();
            Assert.True(exporter.Export_Trimble(new List<Field> { field }, TRIMBLE_EXPORT.TrimbleFormat.AgData));
            // A second export of the same field after moving its outer boundary must replace the
            // stored items rather than add to them. The single Field and the -47.5 corner asserted
            // below both depend on this.
            field.Boundaries[0].Points = Ring(-47.5, -22.5, 0.01);
            Assert.True(exporter.Export_Trimble(new List<Field> { field }, TRIMBLE_EXPORT.TrimbleFormat.AgData));

            var summary = ReadAgData(_output);
            // The client's key is stored lowercased, while the farm's Name keeps its spelling.
            Assert.Equal("client", summary.Clients.Single().Key);
            Assert.Equal("Farm", summary.Farms.Single().Name);
            var trimbleField = summary.Fields.Single();
            Assert.Equal("Field", trimbleField.Name);
            // The counts match FullField: three boundary landmarks, which is as many as
            // Boundary.shp holds, one passable and one unharvestable area, two trail recordings
            // for the two adaptive curves, and one marker for the flag.
            Assert.Equal(new[] { LandmarkType.Boundary, LandmarkType.Boundary, LandmarkType.Boundary, LandmarkType.IrregularAreaPassable,
                LandmarkType.IrregularAreaUnharvestable, LandmarkType.TrailRecording, LandmarkType.TrailRecording, LandmarkType.Marker },
                trimbleField.Landmarks.Select(l => l.Type));
            Assert.Equal(new[] { "Curve", "AB" }, trimbleField.GuidanceGroups.Select(g => g.Name));
            var outer = (Trimble.Ag.FarmModel.Spatial.Polygon)trimbleField.Landmarks.Single(l => l.Name == "Outer").Geometry;
            Assert.Equal(-47.5, outer.Rings[0].Points[0].X);
            Assert.Equal(3, trimbleField.Boundary.Count);
            Assert.False(Directory.Exists(Path.Combine(_output, "AgGPS")));
        }

        [Fact]
        public void NamingOptionsGiveTheirFoldersAndFields()
        {
            var field = new Field { ClientName = "C", FarmName = "F", FieldName = "X" };
            field.Boundaries.Add(new Boundary { Type = Boundary.BoundaryType.External, Points = Ring(-47, -22, 0.01) });
            // Groups "00" and "01" split this field into X and X_01.
            field.Adaptives.Add(new AdaptiveCurve { Group = "00", Points = Ring(-47, -22, 0.001) });
            field.Adaptives.Add(new AdaptiveCurve { Group = "01", Points = Ring(-47, -22, 0.002) });
            var fields = new List<Field> { field };
            var workingDirectory = Directory.GetCurrentDirectory();
            // On systems where C:\Teltano\... is not a rooted path, it resolves under the current
            // directory, so moving that directory to _output keeps the config file inside the test
            // folder. The finally block puts the directory back.
            Directory.SetCurrentDirectory(_output);
            try
            {
                var withoutJobs = Path.Combine(_output, "withoutJobs");
                // The same four trailing arguments are used in both runs. Only the presence of the
                // jobs file differs between them.
                Assert.True(Exporter(withoutJobs).Export_Trimble(fields, TRIMBLE_EXPORT.TrimbleFormat.Both, false, true, true, true));
                Assert.Equal(new[] { "F_X", "F_X_01" }, ReadAgData(withoutJobs).Fields.Select(f => f.Name));
                Assert.True(File.Exists(Path.Combine(withoutJobs, "AgGPS", "Data", "C", "F", "X_01", "LineFeature.shp")));

                Directory.CreateDirectory(@"C:\Teltano\AgroCAD\Config");
                // The "/" in "Spr/ay" is removed from the job name, giving Spray in both the field
                // names and the client folders asserted below.
                File.WriteAllLines(Path.Combine(@"C:\Teltano\AgroCAD\Config", "TRIMBLE_JOBS.txt"), new[] { "Plant", "Spr/ay" });
                var withJobs = Path.Combine(_output, "withJobs");
                Assert.True(Exporter(withJobs).Export_Trimble(fields, TRIMBLE_EXPORT.TrimbleFormat.Both, false, true, true, true));
                Assert.Equal(new[] { "F_X_Plant", "F_X_Spray", "F_X_01_Plant", "F_X_01_Spray" }, ReadAgData(withJobs).Fields.Select(f => f.Name));
                // Order() is needed because GetDirectories returns folders in no guaranteed order.
                Assert.Equal(new[] { "C_Plant", "C_Spray" }, Directory.GetDirectories(Path.Combine(withJobs, "AgGPS", "Data")).Select(Path.GetFileName).Order());
                Assert.True(File.Exists(Path.Combine(withJobs, "AgGPS", "Data", "C_Spray", "F", "X_01", "Boundary.shp")));
            }
            finally
            {
                Directory.SetCurrentDirectory(workingDirectory);
            }
        }

        [Fact]
        public void IptsThinsCurvesRepeatedFieldsMergeAndUnnamedFieldsAreSkipped()
        {
            // 111195 is about the number of metres in one degree of latitude, so consecutive
            // points lie about 1 m apart along a 49 m line.
            var metreApart = Enumerable.Range(0, 50).Select(i => new Point(-47, -22 + i / 111195.0)).ToList();
            var first = new Field { ClientName = "Client", FarmName = "Farm", FieldName = "Field" };
            first.ABCurves.Add(new ABCurve { Points = metreApart });
            first.Adaptives.Add(new AdaptiveCurve { Group = "00", Points = metreApart });
            // This field differs from first only in the case of its names, so it merges into
            // Field. Its null Boundaries list checks that the merge reads null as empty.
            var repeated = new Field { ClientName = "CLIENT", FarmName = "farm", FieldName = "Field", Boundaries = null };
            repeated.Flags.Add(new Flag { Point = metreApart[0] });
            var noBoundaries = new Field { ClientName = "Client", FarmName = "Farm", FieldName = "Open", Boundaries = null };
            noBoundaries.Flags.Add(new Flag { Point = metreApart[0] });
            // Its empty client name keeps this field out of the output, which is why only one
            // client folder exists at the end.
            var unnamed = new Field { ClientName = "", FarmName = "Farm", FieldName = "Other" };
            unnamed.Flags.Add(new Flag { Point = metreApart[0] });

            Assert.True(Exporter(_output).Export_Trimble(new List<Field> { unnamed, first, repeated, noBoundaries }, TRIMBLE_EXPORT.TrimbleFormat.AgGPS, true));

            var farm = Path.Combine(_output, "AgGPS", "Data", "Client", "Farm");
            Assert.Equal(new[] { "Field", "Open" }, Directory.GetDirectories(farm).Select(Path.GetFileName).Order());
            // With points about 1 m apart, the kept indices are 0, 15, 30 and 45, plus the last
            // point at 49.
            Assert.Equal(5, Read(farm, "Field", "Swaths.shp").Single().Geometry.NumPoints);//0, 15, 30 and 45 m, and the last point
            Assert.Equal(5, Read(farm, "Field", "LineFeature.shp").Single().Geometry.NumPoints);
            // The only flag in Field comes from the merged repeated field.
            Assert.Single(Read(farm, "Field", "PointFeature.shp"));
            Assert.Single(Read(farm, "Open", "PointFeature.shp"));
            Assert.Single(Directory.GetDirectories(Path.Combine(_output, "AgGPS", "Data")));
        }
    }
}
