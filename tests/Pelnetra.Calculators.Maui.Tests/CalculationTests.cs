using System.Text.Json;
using Pelnetra.Calculators.Maui.Models;
using Pelnetra.Calculators.Maui.Services;

namespace Pelnetra.Calculators.Maui.Tests;

/// <summary>The app's client against the calculation stand-in, which does the real work.</summary>
public class CalculationTests
{
    private static readonly SpatialApiClient Client = new();

    private static Task<SpatialResult> Calculate(TableOption table, double area, double openings, double distance,
        bool sprinklered = false, bool fastResponse = true, bool interpolate = true) =>
        Client.CalculateAsync(new SpatialRequest(area, openings, distance, sprinklered, fastResponse, table, null, null, interpolate));

    [Fact]
    public async Task PageRequest_ComesBackAsCalcResult()
    {
        var bridge = new WebViewBridge(Client);

        var reply = await bridge.HandleMessageAsync("""
            {"FaceArea_m2":60,"Openings_m2":6,"LimitDistance_m":3,"IsSprinklered":false,"IsHighResp":true,
             "Table":"Houses","BuildingWidth_m":12,"BuildingHeight_m":5,"UseInterpolation":true}
            """);

        var root = JsonDocument.Parse(reply!).RootElement;
        Assert.Equal("CALC_RESULT", root.GetProperty("command").GetString());
        var result = root.GetProperty("data").Deserialize<SpatialResult>()!;
        Assert.Equal(17, result.NonSprinkler!.ZValuePercent!.Value, 6);
        Assert.Equal(10.2, result.NonSprinkler.MaxOpen_m2!.Value, 6);
        Assert.Equal(10, result.NonSprinkler.ActualPct!.Value, 6);
        Assert.Equal(9, result.NonSprinkler.NsCalcMaxOpen_m2);
        Assert.True(result.NonSprinkler.Pass);
        Assert.Null(result.Sprinkler);
        Assert.Equal("None", result.Construction!.FireResistanceRating);
        Assert.False(result.Construction.ShowNoteRow);
        Assert.True(result.CombustibleOverride!.AllowCombustible);
    }

    [Fact]
    public async Task RequestWithoutFaceArea_ComesBackAsErrorWithTheReason()
    {
        var reply = await new WebViewBridge(Client).HandleMessageAsync("""{"Openings_m2":6,"LimitDistance_m":3,"Table":"Houses"}""");

        Assert.Equal("""{"command":"ERROR","message":"Face area is missing"}""", reply);
    }

    [Fact]
    public async Task Interpolation_IsLinearInDistanceThenArea_AndOffTakesTheConservativeCell()
    {
        // 60 m² at 3.5 m: between the 50 and 100 m² rows and the 3 and 4 m columns.
        var on = await Calculate(TableOption.Houses, 60, 10, 3.5);
        var off = await Calculate(TableOption.Houses, 60, 10, 3.5, interpolate: false);

        Assert.Equal(21.5, on.NonSprinkler!.ZValuePercent!.Value, 6);
        Assert.Equal(13, off.NonSprinkler!.ZValuePercent!.Value, 6);
        // Off, the table allows 7.8 m²; 9.10.15.4.(1)(c) allows 3.5² m², so 10 m² passes.
        Assert.Equal(12.25, off.NonSprinkler.NsCalcMaxOpen_m2!.Value, 6);
        Assert.True(off.NonSprinkler.Pass);
        Assert.True(off.Construction!.ShowNoteRow);
        Assert.Contains("9.10.15.4.(1)(c)", off.Construction.Note);
    }

    [Fact]
    public async Task Sprinklers_DoubleTheTablePercentUpTo100()
    {
        var doubled = await Calculate(TableOption.Houses, 60, 20, 3, sprinklered: true, fastResponse: false);
        var capped = await Calculate(TableOption.Houses, 60, 20, 6, sprinklered: true);

        Assert.Equal(17, doubled.Sprinkler!.ZBasePercent!.Value, 6);
        Assert.Equal(34, doubled.Sprinkler.MaxPctAllowedSpr!.Value, 6);
        Assert.Equal(20.4, doubled.Sprinkler.MaxOpenSpr_m2!.Value, 6);
        Assert.True(doubled.Sprinkler.Pass);
        Assert.False(doubled.NonSprinkler!.Pass);
        Assert.Equal("NFPA 13D", doubled.Sprinkler.SprinklerStandard);
        Assert.False(doubled.Construction!.LdOverrideActive);
        Assert.Equal(100, capped.Sprinkler!.MaxPctAllowedSpr);
    }

    [Fact]
    public async Task SlowResponseToAnUnsprinkleredHouse_HalvesTheLimitingDistance()
    {
        var result = await Calculate(TableOption.Houses, 60, 1, 2, fastResponse: false);

        Assert.Equal(0, result.NonSprinkler!.ZValuePercent);
        Assert.Null(result.NonSprinkler.NsCalcMaxOpen_m2);
        Assert.False(result.NonSprinkler.Pass);
        Assert.True(result.Construction!.LdOverrideActive);
        Assert.Contains("halved to 1 m", result.Construction.Note);
        Assert.Equal("45 min", result.Construction.FireResistanceRating);
        Assert.StartsWith("Noncombustible (or", result.Construction.CladdingRequired);
    }

    [Theory]
    [InlineData(TableOption.GroupCDF3, 60, 4, 26, "45 min", "Combustible or noncombustible", "Noncombustible")]
    [InlineData(TableOption.GroupEF2, 60, 4, 13, "2 h", "Combustible or noncombustible", "Noncombustible")]
    [InlineData(TableOption.GroupEF2, 150, 12, 27, "1 h", "Combustible or noncombustible", "Noncombustible")]
    [InlineData(TableOption.GroupEF2, 20, 8, 80, "1 h", "Combustible or noncombustible", "Combustible or noncombustible")]
    [InlineData(TableOption.GroupCDF3, 150, 30, 100, "None", "Combustible or noncombustible", "Combustible or noncombustible")]
    [InlineData(TableOption.GroupCDF3, 60, 1, 0, "1 h", "Noncombustible", "Noncombustible")]
    public async Task OtherBuildings_UseTheirTableGroupAndConstructionBand(
        TableOption table, double area, double distance, double percent, string rating, string construction, string cladding)
    {
        var result = await Calculate(table, area, 1, distance);

        Assert.Equal(percent, result.NonSprinkler!.ZValuePercent!.Value, 6);
        Assert.Null(result.NonSprinkler.NsCalcMaxOpen_m2);
        Assert.Equal(rating, result.Construction!.FireResistanceRating);
        Assert.Equal(construction, result.Construction.ConstructionRequired);
        Assert.Equal(cladding, result.Construction.CladdingRequired);
        Assert.Equal(construction != "Noncombustible", result.CombustibleOverride!.AllowCombustible);
    }
}
