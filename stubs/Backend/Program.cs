// Stand-in for the launcher's backend (a server these machines lack): a small ASP.NET Core
// minimal API that answers the routes the launcher calls from the data in data.json beside it.
// Start: dotnet run --project stubs/Backend -- --urls http://127.0.0.1:5080 [--GamePort 25571]
using Backend.Stub;

var app = StubHost.Build(args);
app.Run();

namespace Backend.Stub
{
    public static class StubHost
    {
        /// <summary>Builds the stand-in; tests start it in-process on a free port.</summary>
        public static WebApplication Build(string[] args, string? dataFile = null)
        {
            var builder = WebApplication.CreateBuilder(args);
            var app = builder.Build();
            var data = StubData.Load(dataFile ?? Path.Combine(AppContext.BaseDirectory, "data.json"));
            app.MapLauncherRoutes(data);
            app.MapFileRoutes(data);
            app.MapWeatherRoutes(data);
            if (int.TryParse(builder.Configuration["GamePort"], out var gamePort))
                app.Lifetime.ApplicationStarted.Register(() => GameStatusListener.Start(data, gamePort, app.Lifetime.ApplicationStopping));
            return app;
        }
    }
}
