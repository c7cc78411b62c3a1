// Stand-in for the Android device itself: one UI thread with a message queue, the activity stack,
// the device's storage, settings and hardware state, and the start program's commands
// (shared/DEVICE.md). It is not a rebuilt Android: it does the plainest real thing the app needs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Android.App;
using Android.Views;
using Android.Widget;

namespace StandIn
{
    public static class Device
    {
        public static Assembly AppAssembly;
        public static string Root, ResourcesDir, AssetsDir;
        public static TextWriter Out = Console.Out;
        public static readonly List<Activity> Stack = new List<Activity>();
        public static readonly List<object> Overlays = new List<object>();
        public static Dictionary<string, string> Props = new Dictionary<string, string>();
        public static string CameraImage;
        public static double[] Location;
        public static bool AtHome;
        static readonly List<KeyValuePair<DateTime, Action>> queue = new List<KeyValuePair<DateTime, Action>>();
        static Thread ui;
        static bool busy, stopped;
        static TaskCompletionSource<bool> permission;
        static string[] asked;
        static TaskCompletionSource<string> picker;

        public static Activity Top => Stack.LastOrDefault(a => !a.IsFinishing) ?? Stack.LastOrDefault();
        public static bool OnUiThread => Thread.CurrentThread == ui;

        public static void Print(string line) { lock (Out) { Out.WriteLine(line); Out.Flush(); } }
        public static void Post(Action a) => PostDelayed(a, 0);
        public static void PostDelayed(Action a, long ms)
        {
            lock (queue) { queue.Add(new KeyValuePair<DateTime, Action>(DateTime.Now.AddMilliseconds(ms), a)); Monitor.PulseAll(queue); }
        }
        public static void RunOnUi(Action a) { if (OnUiThread) a(); else Post(a); }

        class UiContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => Device.Post(() => d(state));
            public override void Send(SendOrPostCallback d, object state)
            {
                if (OnUiThread) { d(state); return; }
                var done = new ManualResetEventSlim(); Device.Post(() => { try { d(state); } finally { done.Set(); } }); done.Wait();
            }
            public override SynchronizationContext CreateCopy() => this;
        }

        static void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new UiContext());
            while (!stopped)
            {
                Action next = null;
                lock (queue)
                {
                    var now = DateTime.Now;
                    // Takes the first due entry in posting order, not the one with the earliest
                    // due time as Android's message queue does. Example: while the loop is busy
                    // until 150 ms, an action posted at 0 ms with a 100 ms delay and one posted at
                    // 50 ms with no delay both wait; this loop then runs the delayed one first,
                    // while Android would run the one due at 50 ms first.
                    int i = queue.FindIndex(q => q.Key <= now);
                    if (i >= 0) { next = queue[i].Value; queue.RemoveAt(i); busy = true; }
                    else Monitor.Wait(queue, queue.Count > 0 ? Math.Max(1, Math.Min(50, (int)(queue.Min(q => q.Key) - now).TotalMilliseconds)) : 50);
                }
                if (next == null) continue;
                // An exception from a posted action is printed as an error line and the loop keeps
                // going, whereas on Android an uncaught exception on the main thread ends the app.
                try { next(); }
                catch (Exception e) { Print("error: " + e.GetBaseException().Message); }
                finally { lock (queue) busy = false; }
            }
        }

        static bool Idle() { lock (queue) return !busy && !queue.Any(q => q.Key <= DateTime.Now.AddMilliseconds(1500)); }

        /// <summary>Waits (10 s at most) until the UI queue has nothing due within 1.5 s and stays so for a moment.</summary>
        public static void WaitIdle()
        {
            var end = DateTime.Now.AddSeconds(10);
            for (int calm = 0; calm < 3 && !stopped && DateTime.Now < end;) { Thread.Sleep(20); calm = Idle() ? calm + 1 : 0; }
        }

        public static void Boot(Assembly app)
        {
            AppAssembly = app;
            var bin = Path.GetDirectoryName(app.Location);
            ResourcesDir = Path.Combine(bin, "Resources");
            AssetsDir = Path.Combine(bin, "Assets");
            Root = Path.GetFullPath(Environment.GetEnvironmentVariable("WORKTIME_DEVICE") ?? "device");
            Directory.CreateDirectory(Root);
            // The culture is fixed to ru-RU on every thread, whatever the host is set to, whereas
            // Android follows the locale chosen in the device settings.
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = new System.Globalization.CultureInfo("ru-RU");
            Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("ru-RU");
            var props = Path.Combine(Root, "device.properties");
            if (!File.Exists(props))
                File.WriteAllLines(props, new[] { "ro.serialno=WT" + new Random().Next(100000, 999999), "android_id=" + Guid.NewGuid().ToString("N").Substring(0, 16), "device=kiosk", "timezone=" + TimeZoneInfo.Local.Id });
            foreach (var l in File.ReadAllLines(props).Where(l => l.Contains("="))) Props[l.Substring(0, l.IndexOf('='))] = l.Substring(l.IndexOf('=') + 1);
            if (Environment.GetEnvironmentVariable("WORKTIME_LICENCE") != "off") try { LicenceServer.Start(); } catch (Exception e) { Print("error: licence server: " + e.Message); }
            ui = new Thread(Loop) { IsBackground = true, Name = "main" };
            ui.Start();
        }

        public static int Run(Assembly app, TextReader input)
        {
            Boot(app);
            var launcher = app.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            Post(() => Application.Context.StartActivity(new Android.Content.Intent(Application.Context, launcher)));
            WaitIdle();
            string line;
            while (!stopped && (line = input.ReadLine()) != null)
            {
                line = line.Trim();
                if (line == "" || line.StartsWith("#")) continue;
                if (line == "quit") break;
                if (line.StartsWith("wait ")) { Thread.Sleep(int.Parse(line.Substring(5))); WaitIdle(); continue; }
                Post(() => { try { Command(line); } catch (Exception e) { Print("error: " + e.GetBaseException().Message); } });
                WaitIdle();
            }
            Stop();
            return 0;
        }

        public static void Stop()
        {
            if (stopped) return;
            stopped = true;
            Print("stopped");
            try { LicenceServer.Stop(); } catch { }
        }

        // ---- resources --------------------------------------------------------------------
        static Dictionary<int, string> names;
        public static string ResName(int id)
        {
            if (names == null)
            {
                names = new Dictionary<int, string>();
                foreach (var t in AppAssembly.GetTypes().Where(t => t.DeclaringType != null && t.DeclaringType.Name == "Resource"))
                    foreach (var f in t.GetFields().Where(f => f.IsLiteral)) names[(int)f.GetRawConstantValue()] = f.Name;
            }
            return names.TryGetValue(id, out var n) ? n : Android.Resource.Name(id);
        }
        public static int ResId(string type, string name)
        {
            var t = AppAssembly.GetTypes().FirstOrDefault(x => x.DeclaringType?.Name == "Resource" && x.Name.Equals(type, StringComparison.OrdinalIgnoreCase));
            var f = t?.GetField(name);
            return f == null ? Android.Resource.IdOf(name) : (int)f.GetRawConstantValue();
        }
        public static string ResFile(string dir, int id) => Directory.GetFiles(Path.Combine(ResourcesDir, dir)).First(f => Path.GetFileNameWithoutExtension(f) == ResName(id));
        static Dictionary<string, XElement> values;
        public static XElement Value(string type, string name)
        {
            if (values == null)
            {
                values = new Dictionary<string, XElement>();
                foreach (var f in Directory.GetFiles(Path.Combine(ResourcesDir, "values"), "*.xml"))
                    foreach (var e in XDocument.Load(f).Root.Elements()) values[(e.Name.LocalName == "string-array" ? "array" : e.Name.LocalName) + "/" + (string)e.Attribute("name")] = e;
            }
            return values.TryGetValue(type + "/" + name, out var v) ? v : null;
        }
        /// <summary>Resolves "@string/x", "@color/x" or a literal.</summary>
        public static string Text(string s)
        {
            if (s == null || !s.StartsWith("@") || s.StartsWith("@+")) return s?.Replace("\\n", "\n").Replace("\\'", "'");
            var p = s.Substring(1).Split('/');
            return Text(Value(p[0], p[1])?.Value ?? s);
        }

        // ---- permissions and the file picker ------------------------------------------------
        static string GrantsFile => Path.Combine(Root, "permissions.txt");
        public static bool IsGranted(string name) => File.Exists(GrantsFile) && File.ReadAllLines(GrantsFile).Contains(name);
        /// <summary>
        /// The caller gets one answer for all the names together: allow grants every asked name at
        /// once and deny refuses them all, whereas Android reports a separate result for each
        /// permission.
        /// </summary>
        public static Task<bool> RequestPermissions(string[] names)
        {
            if (names.All(IsGranted)) return Task.FromResult(true);
            permission = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            asked = names;
            Print("permission prompt: " + string.Join(", ", names));
            return permission.Task;
        }
        public static Task<string> PickFile()
        {
            picker = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            Print("pick file:");
            return picker.Task;
        }

        // ---- commands -----------------------------------------------------------------------
        static object TopWindow => Overlays.LastOrDefault() ?? Top;
        static View TopView => TopWindow is Dialog d ? d.Content : TopWindow is PopupWindow p ? p.ContentView : Top?.Content;

        static View Find(string id)
        {
            if (TopWindow is PopupMenu pm) return null;
            var v = int.TryParse(id, out int n) ? TopView?.All().OfType<EditText>().Where(x => x.IdName == null && x.Shown).ElementAtOrDefault(n - 1) // an edit field without id: its number
                : TopView?.All().FirstOrDefault(x => x.Visibility == ViewStates.Visible && x.IdName == id && x.Shown);
            if (v == null) throw new Exception("no view " + id);
            return v;
        }

        static ListView List(string name)
        {
            var lists = TopView.All().OfType<ListView>().Where(l => l.Shown).ToList();
            return int.TryParse(name, out int n) ? lists[n - 1] : lists.First(l => l.IdName == name);
        }

        static void Command(string line)
        {
            var parts = line.Split(new[] { ' ' }, 3);
            string cmd = parts[0], a1 = parts.Length > 1 ? parts[1] : null, rest = parts.Length > 2 ? parts[2] : "";
            switch (cmd)
            {
                case "screen": Screen(); break;
                case "tap":
                    if (TopWindow is PopupMenu menu) { menu.Click(a1); break; }
                    var nav = Top?.Content?.All().OfType<Android.Support.Design.Widget.NavigationView>().FirstOrDefault();
                    if (Overlays.Count == 0 && nav != null && nav.Menu.Items.Any(i => ResName(i.ItemId) == a1)) { nav.Select(a1); break; }
                    Find(a1).PerformClick(); break;
                case "hold": Find(a1).PerformLongClick(); break;
                case "type": ((TextView)Find(a1)).Text = line.Substring(line.IndexOf(a1) + a1.Length).Trim().Replace("\\n", "\n"); break;
                case "enter": Find(a1).Key(Keycode.Enter); break;
                case "item": List(a1).ClickItem(int.Parse(rest)); break;
                case "holditem": List(a1).LongClickItem(int.Parse(rest)); break;
                case "choose": ((Dialog)Overlays.Last()).Choose(int.Parse(a1)); break;
                case "button": ((Dialog)Overlays.Last()).Press(a1); break;
                case "pref": Android.Support.V7.Preferences.PreferenceFragmentCompat.Command(a1, parts.Length > 2 ? rest : null); break;
                case "allow": case "deny":
                    if (permission == null) throw new Exception("no permission prompt");
                    if (cmd == "allow") File.AppendAllLines(GrantsFile, asked);
                    var p = permission; permission = null; p.SetResult(cmd == "allow"); break;
                case "back":
                    if (Overlays.Count > 0) { if (Overlays.Last() is Dialog dlg) dlg.Cancel(); else Overlays.RemoveAt(Overlays.Count - 1); break; }
                    Top.Key(Keycode.Back); break;
                case "home": AtHome = true; Top.StandInPause(); Top.StandInStop(); break;
                case "return": AtHome = false; Top.StandInRestart(); Top.StandInResume(); break;
                case "nfc": Android.Nfc.NfcAdapter.Touch(Enumerable.Range(0, a1.Length / 2).Select(i => Convert.ToByte(a1.Substring(i * 2, 2), 16)).ToArray()); break;
                case "camera": CameraImage = a1 == "none" ? null : Path.GetFullPath(a1); break;
                case "gps": Location = a1 == "off" ? null : new[] { double.Parse(a1, System.Globalization.CultureInfo.InvariantCulture), double.Parse(rest, System.Globalization.CultureInfo.InvariantCulture) }; break;
                case "pick":
                    if (picker == null) throw new Exception("no file picker");
                    var pk = picker; picker = null; pk.SetResult(a1 == "none" ? null : Path.GetFullPath(line.Substring(5).Trim())); break;
                default: throw new Exception("unknown command " + cmd);
            }
        }

        static void Screen()
        {
            var w = TopWindow;
            if (w == null) { Print("screen: none"); return; }
            if (w is PopupMenu pm) { Print("popup menu:"); foreach (var i in pm.Menu.Items) Print("  " + ResName(i.ItemId) + " \"" + i.TitleFormatted + "\""); return; }
            if (w is Dialog d) Print("dialog: " + d.Title);
            else if (w is PopupWindow) Print("popup:");
            else Print("activity: " + w.GetType().Name + (string.IsNullOrEmpty(Top.Title) ? "" : " \"" + Top.Title + "\""));
            if (w is Activity a && a.Content?.All().OfType<Android.Support.Design.Widget.NavigationView>().FirstOrDefault() is Android.Support.Design.Widget.NavigationView nav)
                Print("  drawer: " + string.Join(", ", nav.Menu.Items.Select(i => ResName(i.ItemId) + (i.IsChecked ? "*" : ""))));
            if (TopView != null) Dump(TopView, "  ");
            if (w is Dialog dd) dd.DumpExtra();
            Android.Support.V7.Preferences.PreferenceFragmentCompat.Dump();
        }

        static void Dump(View v, string indent)
        {
            if (v.Visibility != ViewStates.Visible) return;
            if (v is ListView lv)
            {
                Print(indent + (v.IdName ?? "list") + " ListView (" + lv.Count + " rows)");
                for (int i = 0; i < lv.Count; i++)
                    Print(indent + "  " + (i + 1) + ": " + string.Join(" | ", lv.Row(i).All().Where(x => x.Shown && x is TextView t && !string.IsNullOrEmpty(t.Text)).Select(x => ((TextView)x).Text.Replace("\n", " ").Replace("\r", ""))) + (lv.CheckedItemPosition == i ? " *" : ""));
                return;
            }
            if (v.IdName != null || (v is TextView tv && !string.IsNullOrEmpty(tv.Text)) || v is EditText)
                Print(indent + (v.IdName ?? "-") + " " + v.GetType().Name + v.Describe() + (v.Enabled ? "" : " disabled"));
            if (v is ViewGroup g) foreach (var c in g.Children) Dump(c, indent);
        }
    }
}
