using System.Text.Json;
using Pelnetra.Calculators.Maui.Models;
using Pelnetra.Calculators.Maui.Services;

namespace Pelnetra.Calculators.Maui.Tests;

/// <summary>The app's client against the calculation stand-in, which does the real work.</summary>
public class CalculationTests
{
    private static readonly SpatialApiClient Client = new();

    [Fact]
    public async Task PageRequest_ComesBackAsCalcResult()
    {
        var bridge = new WebViewBridge(Client);

        // The message has no command field, yet the reply below is CALC_RESULT, so the bridge
        // takes a bare request body as a calculation.
        var reply = await bridge.HandleMessageAsync("""
            {"FaceArea_m2":60,"Openings_m2":6,"LimitDistance_m":3,"IsSprinklered":false,"IsHighResp":true,
             "Table":"Houses","BuildingWidth_m":12,"BuildingHeight_m":5,"UseInterpolation":true}
            """);

        var root = JsonDocument.Parse(reply!).RootElement;
        Assert.Equal("CALC_RESULT", root.GetProperty("command").GetString());
        // The payload sits under "data" and is read back into the app's own SpatialResult, so a
        // renamed property shows up here.
        var result = root.GetProperty("data").Deserialize<SpatialResult>()!;
        // The figures agree with each other: 17 % of the 60 m² face is 10.2 m², and 6 m² of
        // openings over 60 m² is 10 %, under 17 %, which fits Pass.
        Assert.Equal(17, result.NonSprinkler!.ZValuePercent!.Value, 6);
        Assert.Equal(10.2, result.NonSprinkler.MaxOpen_m2!.Value, 6);
        Assert.Equal(10, result.NonSprinkler.ActualPct!.Value, 6);
        Assert.Equal(9, result.NonSprinkler.NsCalcMaxOpen_m2);
        Assert.True(result.NonSprinkler.Pass);
        // IsSprinklered is false in the request, and no sprinkler block is expected.
        Assert.Null(result.Sprinkler);
        Assert.Equal("None", result.Construction!.FireResistanceRating);
        Assert.False(result.Construction.ShowNoteRow);
        Assert.True(result.CombustibleOverride!.AllowCombustible);
    }

    [Fact]
    public async Task RequestWithoutFaceArea_ComesBackAsErrorWithTheReason()
    {
        var reply = await new WebViewBridge(Client).HandleMessageAsync("""{"Openings_m2":6,"LimitDistance_m":3,"Table":"Houses"}""");

        // The reply is compared as one exact string, so its property order and spelling matter.
        Assert.Equal("""{"command":"ERROR","message":"Face area is missing"}""", reply);
    }
}
