/*
 * Sends project commands to WebViewBridge as JSON and reads the replies: save, list, delete,
 * delete all, and a name that would leave the projects folder. The constructor clears app data, so
 * each test starts with no projects.
 */
using System.Text.Json;
using Pelnetra.Calculators.Maui.Services;
using static Pelnetra.Calculators.Maui.Tests.TestApp;

namespace Pelnetra.Calculators.Maui.Tests;

/// <summary>The project files, through the bridge as the page calls it.</summary>
public class ProjectTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own bridge and client.
    /// </summary>
    private readonly WebViewBridge _bridge = new(new SpatialApiClient());

    public ProjectTests()
    {
        if (Directory.Exists(AppData)) Directory.Delete(AppData, true);
    }

    private async Task<JsonElement> Send(string message) =>
        JsonDocument.Parse((await _bridge.HandleMessageAsync(message))!).RootElement;

    /// <summary>
    /// Names are sorted so the checks do not depend on the order the bridge writes projects in.
    /// </summary>
    private static string[] Names(JsonElement list) =>
        list.GetProperty("data").EnumerateObject().Select(p => p.Name).Order().ToArray();

    [Fact]
    public async Task SaveListDeleteAndDeleteAll()
    {
        var saved = await Send("""{"command":"SAVE_PROJECT","payload":{"info":{"name":"House A","projLocation":"Lot \"7\" C:\\x"},"walls":[]}}""");
        await Send("""{"command":"SAVE_PROJECT","payload":{"info":{"name":"House B"},"walls":[]}}""");

        // A save answers with the project list, which holds only House A after the first save.
        Assert.Equal(["House A"], Names(saved));
        var list = await Send("""{"command":"GET_PROJECT_LIST"}""");
        Assert.Equal(["House A", "House B"], Names(list));
        // The quote and backslash in projLocation come back unchanged.
        Assert.Equal("Lot \"7\" C:\\x", list.GetProperty("data").GetProperty("House A").GetProperty("info").GetProperty("projLocation").GetString());

        // A delete also answers with the remaining list.
        Assert.Equal(["House B"], Names(await Send("""{"command":"DELETE_PROJECT","payload":{"name":"House A"}}""")));
        // Delete-all answers with a command, not a list.
        Assert.Equal("DELETE_CONFIRMED", (await Send("""{"command":"DELETE_ALL_PROJECTS"}""")).GetProperty("command").GetString());
        Assert.Empty(Names(await Send("""{"command":"GET_PROJECT_LIST"}""")));
    }

    [Fact]
    public async Task NameThatLeavesTheProjectsFolder_IsRefused()
    {
        // In the projects folder, "../outside.json" would resolve to app data's own outside.json.
        var reply = await Send("""{"command":"SAVE_PROJECT","payload":{"info":{"name":"../outside"}}}""");

        Assert.Equal("Invalid project name.", reply.GetProperty("error").GetString());
        // That is the path checked here, so refusing the name must also mean nothing was written
        // there.
        Assert.False(File.Exists(Path.Combine(AppData, "outside.json")));
    }
}
