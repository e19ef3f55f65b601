// Stand-in backend: sign-in, status, news and policy routes (issue: sign in).
namespace Backend.Stub;

public static class LauncherRoutes
{
    public static void MapLauncherRoutes(this WebApplication app, StubData data)
    {
    }
}
