/*
 * Builds two sample fields in memory, exports both in one call in the Both format, and prints the
 * second argument or the exporter's exception message. The first field has one of each element,
 * with internal boundaries in both passable states. The second has only an unnamed external
 * boundary.
 */
using System;
using System.Collections.Generic;
using Teltano.FieldData;
using Teltano.TRIMBLE;

//The host's part: build the fields, export them, tell the result.
//Usage: dotnet run --project examples/Teltano.TRIMBLE.Example -- <secret> <outputDir>
static class Program
{
    /// <summary>
    /// Returns four open-ring corners, counterclockwise from (x, y), with X as longitude and Y as
    /// latitude; Square(-47.0, -22.0, 0.01) spans to (-46.99, -21.99).
    /// </summary>
    static List<Point> Square(double x, double y, double side)
    {
        return new List<Point> { new Point(x, y), new Point(x + side, y), new Point(x + side, y + side), new Point(x, y + side) };
    }

    static void Main(string[] args)
    {
        var field = new Field { ClientName = "Client", FarmName = "North Farm", FieldName = "Field 1" };
        field.Boundaries.Add(new Boundary { Name = "Outside", Type = Boundary.BoundaryType.External, Points = Square(-47.0, -22.0, 0.01) });
        // The Pond and Terrace squares both lie inside Outside and differ in Passable.
        field.Boundaries.Add(new Boundary { Name = "Pond", Type = Boundary.BoundaryType.Internal, Passable = false, Points = Square(-46.998, -21.998, 0.001) });
        field.Boundaries.Add(new Boundary { Name = "Terrace", Type = Boundary.BoundaryType.Internal, Passable = true, Points = Square(-46.995, -21.995, 0.001) });
        // Inset 0.0005 degrees on each side of Outside, so the headland ends at -46.9905.
        field.Headlands.Add(new Headland { Name = "Headland", Type = Boundary.BoundaryType.External, Points = Square(-46.9995, -21.9995, 0.009) });
        field.ABLines.Add(new ABLine { Name = "AB 1", A = new Point(-46.999, -21.999), B = new Point(-46.991, -21.999) });
        field.ABCurves.Add(new ABCurve { Name = "Curve 1", Points = { new Point(-46.999, -21.998), new Point(-46.995, -21.997), new Point(-46.991, -21.998) } });
        // The two adaptive curves share the Name "Row" and differ only in Group.
        field.Adaptives.Add(new AdaptiveCurve { Name = "Row", Group = "01", Points = { new Point(-46.999, -21.996), new Point(-46.991, -21.996) } });
        field.Adaptives.Add(new AdaptiveCurve { Name = "Row", Group = "02", Points = { new Point(-46.999, -21.994), new Point(-46.991, -21.994) } });
        field.Flags.Add(new Flag { Name = "Rock", Point = new Point(-46.996, -21.996) });
        field.Flags.Add(new Flag { Name = "Well", Point = new Point(-46.993, -21.993) });

        var other = new Field { ClientName = "Client", FarmName = "South Farm", FieldName = "Field 2" };
        other.Boundaries.Add(new Boundary { Type = Boundary.BoundaryType.External, Points = Square(-47.1, -22.1, 0.005) });

        // At least two arguments are required; with fewer, indexing args throws before anything is
        // exported.
        var exporter = new TRIMBLE_EXPORT(args[0], args[1]);
        bool exported = exporter.Export_Trimble(new List<Field> { field, other }, TRIMBLE_EXPORT.TrimbleFormat.Both);
        Console.WriteLine(exported ? "Exported to " + args[1] : "Not exported: " + exporter._exception.Message);
    }
}
