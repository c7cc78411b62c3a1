using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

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

        /// <summary>Starts the start program on this device folder, with Env added.</summary>
        Process Start()
        {
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            var psi = new ProcessStartInfo("mono", Path.Combine(bin, "WorkTimeStart.exe"))
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false, WorkingDirectory = bin,
                StandardOutputEncoding = System.Text.Encoding.UTF8,
            };
            psi.EnvironmentVariables["WORKTIME_DEVICE"] = Folder;
            psi.EnvironmentVariables["HOME"] = Folder; // Mono reads HOME (the app's Personal folder, its database) once at start
            foreach (var e in Env) psi.EnvironmentVariables[e.Key] = e.Value;
            return Process.Start(psi);
        }

        public string Run(params string[] commands)
        {
            using (var p = Start())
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

        /// <summary>Interactive run (started by the first call, ended by Dispose): hands the device the commands,
        /// waits until it has done them and returns what they printed, so the test can act between steps.</summary>
        public string Step(params string[] commands)
        {
            if (live == null) live = Start();
            foreach (var c in commands.Concat(new[] { "step-done" })) live.StandardInput.WriteLine(c); // no command: the device says so when it gets there
            var o = new System.Text.StringBuilder();
            for (string l; (l = live.StandardOutput.ReadLine()) != null && l != "error: unknown command step-done";) o.AppendLine(l);
            return o.ToString();
        }
        /// <summary>Asks again until the answer is true (an exception counts as false), for two minutes at most.</summary>
        public static bool Until(Func<bool> done)
        {
            for (var end = DateTime.Now.AddMinutes(2); DateTime.Now < end; System.Threading.Thread.Sleep(300))
                try { if (done()) return true; } catch { }
            return false;
        }

        /// <summary>Steps through the commands, then on with "wait 300" until what they printed holds the text; all they printed.</summary>
        public string StepUntil(string text, params string[] commands)
        {
            var o = Step(commands);
            Xunit.Assert.True(Until(() => (o += Step("wait 300")).Contains(text)), o);
            return o;
        }
        /// <summary>Opens the log screen again until it holds the text; what it showed last.</summary>
        public string LogUntil(string text)
        {
            var log = "";
            Xunit.Assert.True(Until(() => (log = Step("tap nav_logs", "screen")).Contains(text)), log);
            return log;
        }
        public readonly System.Collections.Generic.Dictionary<string, string> Env = new System.Collections.Generic.Dictionary<string, string>();
        Process live;

        /// <summary>Ends the interactive run, as "quit" does.</summary>
        public void Stop()
        {
            if (live != null) { live.StandardInput.WriteLine("quit"); if (!live.WaitForExit(30000)) live.Kill(); live.Dispose(); live = null; }
        }

        public void Dispose()
        {
            Stop();
            try { Directory.Delete(Folder, true); } catch { }
        }
    }
}
