/*
 * Tests field-list extension methods and point-list geometry helpers: merging repeated fields,
 * splitting adaptive curves by group into separate fields, picking the most common curve name,
 * measuring length and area, and thinning points by minimum spacing. Each test builds small inputs
 * inline and checks the order and contents of the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Teltano.FieldData;
using Teltano.GeoAPI;
using Xunit;

namespace Teltano.TRIMBLE.Tests
{
    public class FieldRulesTests
    {
        [Fact]
        public void RepeatedFieldsMergeIgnoringCase()
        {
            var first = new Field { ClientName = "Client", FarmName = "Farm", FieldName = "Field", Flags = { new Flag { Name = "1" } } };
            var other = new Field { ClientName = "Client", FarmName = "Farm", FieldName = "Other" };
            // Matches the first field when names are compared ignoring case, so the merged field
            // keeps the first field's names and gets its flags appended after the first field's.
            var repeated = new Field { ClientName = "CLIENT", FarmName = "farm", FieldName = "FIELD", Flags = { new Flag { Name = "2" } } };

            var merged = new List<Field> { first, other, repeated }.MergeRepeatedFields();

            Assert.Equal(new[] { "Field", "Other" }, merged.Select(f => f.FieldName));
            Assert.Equal(new[] { "1", "2" }, merged[0].Flags.Select(f => f.Name));
        }

        [Fact]
        public void GroupsSplitIntoFieldsKeepingTheBoundaries()
        {
            var field = new Field { FieldName = "Field", Boundaries = { new Boundary() } };
            field.Adaptives.Add(new AdaptiveCurve { Group = "00" });
            field.Adaptives.Add(new AdaptiveCurve { Group = "02" });
            field.Adaptives.Add(new AdaptiveCurve { Group = "02" });
            // A field with null Adaptives is expected back as the same instance.
            var withoutCurves = new Field { FieldName = "Plain", Adaptives = null };

            var split = new List<Field> { field, withoutCurves }.SplitGroupsIntoUniqueFields();

            Assert.Equal(new[] { "Field", "Field_02", "Plain" }, split.Select(f => f.FieldName));
            Assert.Equal(new int?[] { 1, 2, null }, split.Select(f => f.Adaptives?.Count));
            Assert.Same(field.Boundaries[0], split[1].Boundaries.Single());
            Assert.Same(withoutCurves, split[2]);
        }

        [Fact]
        public void MostCommonNameWinsAndFirstSeenBreaksATie()
        {
            // A and B both occur twice; B is seen first, so it wins. The empty and null names do
            // not beat the named curves, and with only blank names the result is an empty string.
            var curves = new[] { "", "B", "A", "A", "B", null }.Select(n => new AdaptiveCurve { Name = n }).ToList();

            Assert.Equal("B", curves.FindMostCommonName());
            Assert.Equal("", curves.Where(c => string.IsNullOrEmpty(c.Name)).ToList().FindMostCommonName());
        }

        [Fact]
        public void SquareOf100MetresHasItsLengthAndArea()
        {
            double side = 100 / 111195.08, lat = 45;//degrees of latitude in 100 m
            // A degree of longitude shrinks by the cosine of the latitude, so dividing keeps the
            // east-west side at 100 m.
            double sideLon = side / Math.Cos(lat * Math.PI / 180);
            var square = new List<Point> { new Point(10, lat), new Point(10 + sideLon, lat), new Point(10 + sideLon, lat + side), new Point(10, lat + side) };

            // Three sides total 300 m, so Length measures the open path without closing it back to
            // the start.
            Assert.Equal(300, square.Length(), 0);
            Assert.Equal(1, square.Area(), 2);//hectares
        }

        [Fact]
        public void ThinningKeepsFirstLastAndPointsFarEnough()
        {
            var points = Enumerable.Range(0, 8).Select(i => new Point(0, i * 5 / 111195.08)).ToList();//5 m apart

            // From index 0, index 3 is the first point at least 14 m away (15 m), then index 6 (30
            // m). Index 7 is only 5 m past index 6 but is kept because it is the last point.
            var kept = points.Espacamento_Minimo(14);

            Assert.Equal(new[] { 0, 3, 6, 7 }, kept.Select(p => points.IndexOf(p)));
        }
    }
}
