using System;
using System.Diagnostics;
using System.IO;

namespace WorkTime.Tests
{
    /// <summary>Runs the start program on a fresh device folder with the given commands, as a person would.</summary>
    public class Device : IDisposable
    {
        /// <summary>Through the permission wizard, all granted, to the main screen.</summary>
        public static readonly string[] ToMain = { "tap ButtonPermissionWizardNext", "allow", "tap ButtonPermissionWizardNext", "allow",
            "tap ButtonPermissionWizardNext", "allow", "tap ButtonPermissionWizardNext", "wait 1500" };

        public string Main(params string[] commands) => Run(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Concat(ToMain, commands)));

        public readonly string Folder = Path.Combine(Path.GetTempPath(), "worktime-test-" + Guid.NewGuid().ToString("N"));

        /// <summary>Runs after the commands are handed to the device and before "quit", while the device goes on running.</summary>
        public Action Meanwhile;

        public string Run(params string[] commands)
        {
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            var psi = new ProcessStartInfo("mono", Path.Combine(bin, "WorkTimeStart.exe"))
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false, WorkingDirectory = bin,
                StandardOutputEncoding = System.Text.Encoding.UTF8,
            };
            psi.EnvironmentVariables["WORKTIME_DEVICE"] = Folder;
            psi.EnvironmentVariables["HOME"] = Folder; // Mono reads HOME (the app's Personal folder, its database) once at start
            using (var p = Process.Start(psi))
            {
                var output = p.StandardOutput.ReadToEndAsync();
                foreach (var c in commands) p.StandardInput.WriteLine(c);
                Meanwhile?.Invoke();
                p.StandardInput.WriteLine("quit");
                p.StandardInput.Close();
                if (!p.WaitForExit(120000)) { p.Kill(); throw new TimeoutException(output.Result); }
                return output.Result;
            }
        }

        public void Dispose() { try { Directory.Delete(Folder, true); } catch { } }
    }
}
