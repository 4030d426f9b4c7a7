using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Pelnetra.Calculators.Maui.Models;

namespace Pelnetra.Calculators.Maui.Services;

/// <summary>
/// Sends one wall to the calculation service. The setting PELNETRA_API_URL points it at another
/// host; a failed answer throws with the service's reason.
/// </summary>
public class SpatialApiClient
{
    private static readonly string ApiBaseUrl =
        Environment.GetEnvironmentVariable("PELNETRA_API_URL") ?? "https://api.calculator.example";

    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(30) };

    public async Task<SpatialResult> CalculateAsync(SpatialRequest request)
    {
        var response = await _httpClient.PostAsJsonAsync($"{ApiBaseUrl}/api/spatial/calculate", request, Options);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(await response.Content.ReadAsStringAsync());
        }
        return (await response.Content.ReadFromJsonAsync<SpatialResult>(Options))!;
    }
}
