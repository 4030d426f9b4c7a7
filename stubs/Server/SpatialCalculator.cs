// Stand-in for the maker's calculation service: computes every field of SpatialResult from a
// SpatialRequest with the figures of BCBC 2024 Part 9 (Tables 9.10.15.4 and 9.10.14.4.-A,
// 9.10.14.3 / 9.10.15.3 for the fire department response, 9.10.15.4.(1)(c) for houses).
// No code figure was found for these fields, and this is what it answers there:
// - NonSprinkler.IsEgressException: false;
// - CombustibleOverride: IsEligibleForOverride false, MaxFaceArea 0;
// - Construction (9.10.15.5, Table 9.10.14.5.-A): no copy of the code text was found either, so the
//   ratings and cladding in Calculate are an unconfirmed reading of those articles: houses by the
//   limiting distance (under 1.2 m: 45 min and noncombustible cladding), other buildings by five
//   bands of the % of openings allowed (up to 10, 25, 50, under 100, and 100).
using Pelnetra.Calculators.Maui.Models;

namespace Stubs.Server;

public static class SpatialCalculator
{
    private const double SquareFeetPerSquareMetre = 10.7639;
    private const string Either = "Combustible or noncombustible";
    private const string Noncombustible = "Noncombustible";

    /// <summary>
    /// Percents[row][column]: the maximum % of openings for an area row (m², the last row "over
    /// 100") and a limiting distance column (m, the first column "less than 1.2").
    /// </summary>
    private record Table(double[] Distances, double[] Areas, double[][] Percents);

    private static readonly double[] Areas = [30, 40, 50, 100, double.PositiveInfinity];
    private static readonly double[] OtherDistances = [0, 1.2, 1.5, 2, 4, 6, 8, 10, 12, 16, 20, 25];

    private static readonly Dictionary<TableOption, Table> Tables = new()
    {
        [TableOption.Houses] = new(
            [0, 1.2, 1.5, 2, 2.5, 3, 4, 6, 8, 10, 12, 16, 20, 25],
            [10, 15, 20, 25, .. Areas],
            [
                Row(0, 8, 12, 21, 33, 55, 96),
                Row(0, 8, 10, 17, 25, 37, 67),
                Row(0, 8, 10, 15, 21, 30, 53),
                Row(0, 8, 9, 13, 19, 26, 45),
                Row(0, 7, 9, 12, 17, 23, 39, 88),
                Row(0, 7, 8, 11, 15, 20, 32, 69),
                Row(0, 7, 8, 10, 14, 18, 28, 57),
                Row(0, 7, 8, 9, 11, 13, 18, 34, 56, 84),
                Row(0, 7, 7, 8, 9, 10, 12, 19, 28, 40, 55, 92),
            ]),
        [TableOption.GroupCDF3] = new(OtherDistances, Areas,
            [
                Row(0, 7, 9, 12, 39, 88),
                Row(0, 7, 8, 11, 32, 69),
                Row(0, 7, 8, 10, 28, 57),
                Row(0, 7, 8, 9, 18, 34, 56, 84),
                Row(0, 7, 7, 8, 12, 19, 28, 40, 55, 92),
            ]),
        [TableOption.GroupEF2] = new(OtherDistances, Areas,
            [
                Row(0, 4, 4, 6, 20, 44, 80),
                Row(0, 4, 4, 6, 16, 34, 61, 97),
                Row(0, 4, 4, 5, 14, 29, 50, 79),
                Row(0, 4, 4, 4, 9, 17, 28, 42, 60),
                Row(0, 4, 4, 4, 6, 10, 14, 20, 27, 46, 70),
            ]),
    };

    /// <summary>Past the last value the code gives, a row allows 100 %.</summary>
    private static double[] Row(params double[] given) => [.. given, .. Enumerable.Repeat(100.0, 14 - given.Length)];

    /// <exception cref="ArgumentException">A missing or negative number, or a face area of 0.</exception>
    public static SpatialResult Calculate(SpatialRequest request)
    {
        double area = Required(request.FaceArea_m2 ?? request.BuildingWidth_m * request.BuildingHeight_m, "Face area");
        double openings = Required(request.Openings_m2, "Openings area");
        double distance = Required(request.LimitDistance_m, "Limiting distance");
        if (area == 0) throw new ArgumentException("Face area must be greater than 0");

        var table = Tables[request.Table];
        bool houses = request.Table == TableOption.Houses;
        // A response over 10 minutes to an unsprinklered building halves the limiting distance.
        bool halved = !request.IsSprinklered && !request.IsHighResp;
        double ld = halved ? distance / 2 : distance;

        double z = Percent(table, area, ld, request.UseInterpolation);
        double maxOpen = z / 100 * area;
        double actualPct = openings / area * 100;
        double? ldSquared = houses && ld >= 1.2 ? ld * ld : null;
        var nonSprinkler = new NonSprinklerResult(z, maxOpen, maxOpen * SquareFeetPerSquareMetre, actualPct,
            ldSquared, ldSquared * SquareFeetPerSquareMetre, openings <= Math.Max(maxOpen, ldSquared ?? 0), false);

        SprinklerResult? sprinkler = null;
        if (request.IsSprinklered)
        {
            double pct = Math.Min(100, 2 * z);
            double maxSpr = pct / 100 * area;
            sprinkler = new(z, pct, maxSpr, maxSpr * SquareFeetPerSquareMetre, actualPct, openings <= maxSpr,
                houses ? "NFPA 13D" : request.Table == TableOption.GroupCDF3 ? "NFPA 13R (residential, up to four storeys) or NFPA 13" : "NFPA 13");
        }

        string rating, construction, cladding;
        if (houses)
        {
            (rating, construction, cladding) = ld >= 1.2 ? ("None", Either, Either)
                : ("45 min", Either, ld < 0.6 ? Noncombustible : "Noncombustible (or the limited options of 9.10.15.5)");
        }
        else
        {
            double allowed = sprinkler?.MaxPctAllowedSpr ?? z;
            int band = allowed <= 10 ? 0 : allowed <= 25 ? 1 : allowed <= 50 ? 2 : allowed < 100 ? 3 : 4;
            rating = (request.Table == TableOption.GroupCDF3
                ? new[] { "1 h", "1 h", "45 min", "45 min", "None" }
                : new[] { "2 h", "2 h", "1 h", "1 h", "None" })[band];
            construction = band == 0 ? Noncombustible : Either;
            cladding = band <= 2 ? Noncombustible : Either;
        }

        string? note = halved
            ? $"Fire department response over 10 min: limiting distance halved to {ld:0.##} m."
            : ldSquared > maxOpen
                ? $"9.10.15.4.(1)(c): {ld:0.##} m squared allows {ldSquared:0.##} m², more than the table's {maxOpen:0.##} m²."
                : null;

        return new SpatialResult(nonSprinkler, sprinkler,
            new ConstructionResult(rating, construction, cladding, halved, note, note != null),
            new CombustibleOverrideResult(construction == Either, false, 0, 0));
    }

    private static double Required(double? value, string name) =>
        value is null ? throw new ArgumentException($"{name} is missing")
        : value < 0 ? throw new ArgumentException($"{name} must not be negative")
        : value.Value;

    /// <summary>
    /// With interpolation: linear in distance on the two bracketing area rows, then linear in area.
    /// Without: the next lower distance column and the next larger area row.
    /// </summary>
    private static double Percent(Table table, double area, double distance, bool interpolate)
    {
        if (distance < 1.2) return 0;
        if (distance > table.Distances[^1]) return 100;

        int c = Array.FindLastIndex(table.Distances, d => d <= distance);
        double AtRow(int r)
        {
            var p = table.Percents[r];
            if (!interpolate || c == table.Distances.Length - 1) return p[c];
            return p[c] + (p[c + 1] - p[c]) * (distance - table.Distances[c]) / (table.Distances[c + 1] - table.Distances[c]);
        }

        int a = Array.FindIndex(table.Areas, x => x >= area);
        if (!interpolate || a == 0 || a == table.Areas.Length - 1) return AtRow(a);
        return AtRow(a - 1) + (AtRow(a) - AtRow(a - 1)) * (area - table.Areas[a - 1]) / (table.Areas[a] - table.Areas[a - 1]);
    }
}
