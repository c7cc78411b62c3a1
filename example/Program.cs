// The start program: does the host's part and no more. It boots the stand-in device on the app's
// assembly, starts the manifest's MainLauncher activity and hands standard input to the device.
using System;
using System.Diagnostics;
using System.IO;

class Program
{
    static int Main()
    {
        // The app keeps its database in its private folder (SpecialFolder.Personal, i.e. HOME), which must be
        // the device's. Mono reads HOME once at start-up, so the program runs itself again with HOME set.
        var root = Path.GetFullPath(Environment.GetEnvironmentVariable("WORKTIME_DEVICE") ?? "device");
        if (Environment.GetFolderPath(Environment.SpecialFolder.Personal) != root)
        {
            var psi = new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\"") { UseShellExecute = false };
            psi.EnvironmentVariables["HOME"] = psi.EnvironmentVariables["WORKTIME_DEVICE"] = root;
            using (var p = Process.Start(psi)) { p.WaitForExit(); return p.ExitCode; }
        }
        // When the device stops, its process ends with it, as Android ends an app's process: threads the app left
        // running (a mail checker, a web server) do not keep it alive.
        Environment.Exit(StandIn.Device.Run(typeof(WorkTime.App).Assembly, Console.In));
        return 0;
    }
}
