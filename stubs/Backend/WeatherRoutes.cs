// Stand-in for the city weather service (Open-Meteo's forecast route, a public server these
// machines lack): answers current.weather_code for a latitude/longitude with the code of the
// nearest place listed under "weather" in data.json.

namespace Backend.Stub;

public static class WeatherRoutes
{
    public static void MapWeatherRoutes(this WebApplication app, StubData data)
    {
        app.MapGet("/v1/forecast", (double latitude, double longitude) =>
        {
            var nearest = data.Root["weather"]!.AsArray().MinBy(place =>
                Math.Pow((double)place!["latitude"]! - latitude, 2) + Math.Pow((double)place["longitude"]! - longitude, 2))!;
            return Results.Json(new { current = new { weather_code = (int)nearest["weather_code"]! } });
        });
    }
}
