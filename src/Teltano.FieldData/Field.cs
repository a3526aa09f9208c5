/*
 * Holds fields as plain data: client, farm and field names with boundaries, headlands, AB lines
 * and curves, adaptive curves and flags, all built from longitude/latitude points. Three extension
 * methods reshape lists of fields. MergeRepeatedFields joins fields whose three names match apart
 * from case, SplitGroupsIntoUniqueFields makes one field for each adaptive-curve group, and
 * FindMostCommonName picks a name from a set of curves.
 */
using System.Collections.Generic;
using System.Linq;

namespace Teltano.FieldData
{
    public class Point
    {
        public Point(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }//longitude, WGS 84 degrees
        public double Y { get; set; }//latitude, WGS 84 degrees
    }

    public class Boundary
    {
        public enum BoundaryType
        {
            External,
            Internal
        }

        public string Name { get; set; }
        public List<Point> Points { get; set; } = new List<Point>();
        public BoundaryType Type { get; set; }
        public double Area { get; set; }//hectares
        public bool Passable { get; set; }
    }

    public class Headland
    {
        public string Name { get; set; }
        public List<Point> Points { get; set; } = new List<Point>();
        public Boundary.BoundaryType Type { get; set; }
    }

    public class ABLine
    {
        public string Name { get; set; }
        public Point A { get; set; }
        public Point B { get; set; }
        public double Length { get; set; }//metres
    }

    public class ABCurve
    {
        public string Name { get; set; }
        public List<Point> Points { get; set; } = new List<Point>();
        public double Length { get; set; }//metres
    }

    public class AdaptiveCurve
    {
        public string Name { get; set; }
        public string Group { get; set; }//"00" means no group
        public List<Point> Points { get; set; } = new List<Point>();
        public double Length { get; set; }//metres
    }

    public class Flag
    {
        public string Name { get; set; }
        public Point Point { get; set; }
    }

    public class Field
    {
        public string ClientName { get; set; }
        public string FarmName { get; set; }
        public string FieldName { get; set; }
        /// <summary>
        /// Every list starts empty, but its setter accepts null, as the tests do for Boundaries.
        /// MergeRepeatedFields reads a null list as empty, and SplitGroupsIntoUniqueFields passes a
        /// field with null Adaptives through unchanged.
        /// </summary>
        public List<Boundary> Boundaries { get; set; } = new List<Boundary>();
        public List<Headland> Headlands { get; set; } = new List<Headland>();
        public List<ABLine> ABLines { get; set; } = new List<ABLine>();
        public List<ABCurve> ABCurves { get; set; } = new List<ABCurve>();
        public List<AdaptiveCurve> Adaptives { get; set; } = new List<AdaptiveCurve>();
        public List<Flag> Flags { get; set; } = new List<Flag>();
    }

    public static class FieldExtensions
    {
        //Fields with the same client, farm and field names, ignoring case, become one field holding all their items
        public static List<Field> MergeRepeatedFields(this List<Field> fields)
        {
            // The key lowercases each name, and a null name stays null, so fields with null names
            // group together. Groups come out in first-seen order. A group of one returns the same
            // instance untouched, null lists included. A larger group takes its spelling from its
            // first member and gets new concatenated lists. For example, Client/Farm/Field
            // followed by CLIENT/farm/Field gives one field named Client/Farm/Field, with the
            // first field's items ahead of the second's.
            return fields
                .GroupBy(x => (x.ClientName?.ToLowerInvariant(), x.FarmName?.ToLowerInvariant(), x.FieldName?.ToLowerInvariant()))
                .Select(g => g.Count() == 1 ? g.First() : new Field
                {
                    ClientName = g.First().ClientName,
                    FarmName = g.First().FarmName,
                    FieldName = g.First().FieldName,
                    Boundaries = g.SelectMany(x => x.Boundaries ?? new List<Boundary>()).ToList(),
                    Headlands = g.SelectMany(x => x.Headlands ?? new List<Headland>()).ToList(),
                    ABLines = g.SelectMany(x => x.ABLines ?? new List<ABLine>()).ToList(),
                    ABCurves = g.SelectMany(x => x.ABCurves ?? new List<ABCurve>()).ToList(),
                    Adaptives = g.SelectMany(x => x.Adaptives ?? new List<AdaptiveCurve>()).ToList(),
                    Flags = g.SelectMany(x => x.Flags ?? new List<Flag>()).ToList()
                })
                .ToList();
        }

        //One field per group of adaptive curves; group "00" (no group) keeps the field's name
        public static List<Field> SplitGroupsIntoUniqueFields(this List<Field> fields)
        {
            // Groups follow the first-seen order of Group values. Every split field shares the
            // source's Boundaries, Headlands, ABLines, ABCurves and Flags lists by reference, so a
            // change to one list shows in all of them. For example, groups "00" and "01" on field
            // X give fields X and X_01. A null group gives X_, because concatenating null adds
            // nothing.
            return fields
                .SelectMany(f => (f.Adaptives?.Count ?? 0) == 0 ? new[] { f } : f.Adaptives.GroupBy(x => x.Group).Select(g => new Field
                {
                    ClientName = f.ClientName,
                    FarmName = f.FarmName,
                    FieldName = g.Key == "00" ? f.FieldName : f.FieldName + "_" + g.Key,
                    Boundaries = f.Boundaries,
                    Headlands = f.Headlands,
                    ABLines = f.ABLines,
                    ABCurves = f.ABCurves,
                    Adaptives = g.ToList(),
                    Flags = f.Flags
                }))
                .ToList();
        }

        //The most frequent name (first seen wins a tie), empty when no curve has a name
        public static string FindMostCommonName(this List<AdaptiveCurve> curves)
        {
            // Grouping is case-sensitive, so "A" and "a" are counted apart. OrderByDescending is a
            // stable sort, which is why the first-seen name wins a tie.
            return curves
                .Where(x => !string.IsNullOrEmpty(x.Name))
                .GroupBy(x => x.Name)
                .OrderByDescending(g => g.Count())
                .Select(g => g.Key)
                .FirstOrDefault() ?? string.Empty;
        }
    }
}
