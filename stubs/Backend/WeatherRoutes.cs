// Stand-in backend: city weather route (issue: scene).
namespace Backend.Stub;

public static class WeatherRoutes
{
    public static void MapWeatherRoutes(this WebApplication app, StubData data)
    {
    }
}
