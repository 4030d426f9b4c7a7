namespace Pelnetra.Calculators.Maui.Models;

/// <summary>
/// The table a wall is checked against. The page sends the value's name.
/// </summary>
public enum TableOption
{
    /// <summary>Group C houses and non-stacked residential: Table 9.10.15.4.</summary>
    Houses,
    /// <summary>Groups C, D and F-3: Table 9.10.14.4.-A, first group.</summary>
    GroupCDF3,
    /// <summary>Groups E and F-2: Table 9.10.14.4.-A, second group.</summary>
    GroupEF2
}
