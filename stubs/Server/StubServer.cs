// Stand-in for the maker's web services, one small ASP.NET Core app:
// - calculation: POST /api/spatial/calculate does the real work (SpatialCalculator);
// - licence: it always refuses; activate and validate answer Invalid, the by-email lookup finds
//   nothing, release answers OK;
// - checkout: a billing stand-in that answers unpaid; its session page says so and no licence
//   ever results from it.
using System.Collections.Concurrent;
using System.Text.Json.Serialization;
using Pelnetra.Calculators.Maui.Models;

namespace Stubs.Server;

public static class StubServer
{
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));
        var app = builder.Build();

        app.MapPost("/api/spatial/calculate", (SpatialRequest request) =>
        {
            try
            {
                return Results.Ok(SpatialCalculator.Calculate(request));
            }
            catch (ArgumentException ex)
            {
                return Results.Text(ex.Message, statusCode: 400);
            }
        });

        app.MapPost("/api/license/validate", Refuse);
        app.MapPost("/api/license/activate", Refuse);
        app.MapPost("/api/license/release", () => Results.Ok());
        app.MapGet("/api/license/by-email/{email}", (string email) => Results.Ok(new { licenses = Array.Empty<object>() }));

        var sessions = new ConcurrentDictionary<string, CheckoutRequest>();
        app.MapPost("/api/stripe/create-checkout-session", (CheckoutRequest request, HttpRequest http) =>
        {
            if (request.Tier is not ("Starter" or "Team" or "Business"))
                return Results.Text($"Unknown tier: {request.Tier}", statusCode: 400);
            if (request.BillingPeriod is not ("monthly" or "yearly"))
                return Results.Text($"Unknown billing period: {request.BillingPeriod}", statusCode: 400);

            var id = "cs_stub_" + Guid.NewGuid().ToString("N");
            sessions[id] = request;
            return Results.Ok(new { sessionId = id, url = $"{http.Scheme}://{http.Host}/checkout/{id}" });
        });
        app.MapGet("/checkout/{id}", (string id) => sessions.TryGetValue(id, out var s)
            ? Results.Text(
                $"Checkout stand-in. Plan: {s.Tier}, {s.BillingPeriod}; coupon: {(string.IsNullOrEmpty(s.CouponCode) ? "none" : s.CouponCode)}.\n" +
                "No payment was taken and no licence was issued.")
            : Results.NotFound());

        return app;
    }

    private static IResult Refuse() =>
        Results.Json(new { status = "Invalid", message = "This license key is not valid" }, statusCode: 403);

    private record CheckoutRequest(string? Tier, string? BillingPeriod, string? CouponCode, string? DeviceId);
}
