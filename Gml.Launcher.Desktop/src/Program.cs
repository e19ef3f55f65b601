/*
 * Starts the desktop launcher under a per-user named mutex so only one copy runs per profile, then
 * runs the Avalonia app. "--print-device-id" prints the motherboard id and exits first.
 */
using System;
using System.Text;
using Avalonia;
using System.Security.Cryptography;
using System.Threading;
using Gml.Launcher.Core;
using Gml.Launcher.Core.Services;
using Sentry;

namespace Gml.Launcher.Desktop;
internal class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        DirectHttp.DisableSystemProxy();
        
        if(Array.Exists(args, static argument => argument == "--print-device-id"))
        {
            Console.WriteLine(new SystemService().GetMotherboardId());
            return;
        }

        // Hashing the profile path gives each user a distinct, fixed-length mutex name of 24 hex
        // characters.
        var profileHash = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile))))[..24];
        using var singleLauncherInstance = new Mutex(false, "ObvoTiaLauncher-" + profileHash);
        try
        {
            var quietUpdateRelaunch = Array.Exists(args, static argument => argument == "-skip-update");
            // A normal start quits at once if the mutex is held, while "-skip-update" waits up to
            // 15 seconds. An abandoned mutex still counts as acquired.
            if(!singleLauncherInstance.WaitOne(quietUpdateRelaunch ? TimeSpan.FromSeconds(15) : TimeSpan.Zero))
                return;
        }
        catch(AbandonedMutexException)
        {
        }

        try
        {
            LauncherAppBuilder.Build(args).UsePlatformDetect()
                .StartWithClassicDesktopLifetime(args);
        }
        catch(Exception exception)
        {
            // Only the exception type name goes to Sentry; the full exception is printed to the
            // console.
            SentrySdk.CaptureMessage("Desktop failure type=" + exception.GetType().Name, SentryLevel.Fatal);
            Console.WriteLine(exception);
        }
    }
}
