// Stand-in for Java.Lang.Object, Android.Content, Android.App (activities, application,
// intents, dialogs), Android.OS (Bundle, Handler) and the framework's own Android.Resource ids.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using StandIn;
using Android.Views;
using Android.Widget;

namespace Java.Lang
{
    public interface ICharSequence : IEnumerable<char>, IDisposable { }
    public class Object : IDisposable
    {
        public Java.Lang.Class Class => Java.Lang.Class.FromType(GetType());
        /// <summary>
        /// Dispose does nothing in this stub; in Xamarin.Android it releases the object's Java peer
        /// reference.
        /// </summary>
        public void Dispose() { }
        public static Object FromArray<T>(T[] items) => new ArrayHolder(items.Cast<object>().ToArray());
        public T[] ToArray<T>() => ((ArrayHolder)this).Items.Cast<T>().ToArray();
        class ArrayHolder : Object { public object[] Items; public ArrayHolder(object[] i) { Items = i; } }
        public static implicit operator Object(string s) => new Java.Lang.String(s);
    }
    public class Boolean : Object { readonly bool v; public Boolean(bool v) { this.v = v; } public override string ToString() => v ? "true" : "false"; }
}

namespace Android
{
    /// <summary>The framework's own resource ids (android.R) that the app names.</summary>
    public static class Resource
    {
        public static class Id { public const int Message = 0x0102000b, Progress = 0x0102000d; }
        public static class Layout { public const int SimpleListItem1 = 0x01090003; }
        internal static string Name(int id) => id == Id.Message ? "message" : id == Id.Progress ? "progress" : null;
        internal static int IdOf(string n) => n == "message" ? Id.Message : n == "progress" ? Id.Progress : 0;
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.All)] public class GeneratedEnumAttribute : Attribute { }
}

namespace Android.OS
{
    public class Bundle : Java.Lang.Object
    {
        readonly Dictionary<string, object> map = new Dictionary<string, object>();
        public void PutString(string key, string value) => map[key] = value;
        public string GetString(string key) => map.TryGetValue(key, out var v) ? v as string : null;
    }
    public class Handler : Java.Lang.Object
    {
        public bool Post(Action a) { Device.Post(a); return true; }
        public bool PostDelayed(Action a, long ms) { Device.PostDelayed(a, ms); return true; }
    }
}

namespace Android.Content
{
    [Flags] public enum ActivityFlags { NewTask = 0x10000000, SingleTop = 0x20000000, ClearTop = 0x04000000 }

    public interface IDialogInterface { void Dismiss(); void Cancel(); }
    public interface IDialogInterfaceOnCancelListener { void OnCancel(IDialogInterface dialog); }
    public interface IDialogInterfaceOnShowListener { void OnShow(IDialogInterface dialog); }
    public class DialogClickEventArgs : EventArgs { public int Which { get; set; } }

    public class Intent : Java.Lang.Object
    {
        public const string ActionMain = "android.intent.action.MAIN", CategoryLauncher = "android.intent.category.LAUNCHER", CategoryDefault = "android.intent.category.DEFAULT";
        public Type Component;
        public string Action;
        public ActivityFlags Flags;
        public readonly List<string> Categories = new List<string>();
        readonly Dictionary<string, object> extras = new Dictionary<string, object>();
        public Intent() { }
        public Intent(string action) { Action = action; }
        public Intent(Context context, Type type) { Component = type; }
        public Intent SetAction(string action) { Action = action; return this; }
        public Intent SetFlags(ActivityFlags flags) { Flags = flags; return this; }
        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
        public Intent AddCategory(string c) { Categories.Add(c); return this; }
        public Intent PutExtra(string key, byte[] value) { extras[key] = value; return this; }
        public Intent PutExtra(string key, Java.Lang.Object value) { extras[key] = value; return this; }
        public Intent PutExtra(string key, string value) { extras[key] = value; return this; }
        public byte[] GetByteArrayExtra(string key) => extras.TryGetValue(key, out var v) ? v as byte[] : null;
        public Java.Lang.Object GetParcelableExtra(string key) => extras.TryGetValue(key, out var v) ? v as Java.Lang.Object : null;
    }

    public class IntentFilter : Java.Lang.Object
    {
        public readonly List<string> Actions = new List<string>(), Categories = new List<string>();
        public void AddAction(string a) => Actions.Add(a);
        public void AddCategory(string c) => Categories.Add(c);
    }

    public class ContentResolver : Java.Lang.Object { }

    public abstract class Context : Java.Lang.Object
    {
        public const string PowerService = "power", LocationService = "location", InputMethodService = "input_method";
        public Res.Resources Resources => Res.Resources.Instance;
        public Res.AssetManager Assets => Res.AssetManager.Instance;
        public ContentResolver ContentResolver { get; } = new ContentResolver();
        public string GetString(int id) => Resources.GetString(id);
        public Java.Lang.Object GetSystemService(string name) =>
            name == PowerService ? new Android.OS.PowerManager() : name == LocationService ? new Android.Locations.LocationManager()
            : name == InputMethodService ? new Android.Views.InputMethods.InputMethodManager() : (Java.Lang.Object)null;
        public virtual void StartActivity(Intent intent) => Android.App.Activity.Start(intent);
        public virtual void StartActivity(Type type) => StartActivity(new Intent(this, type));
    }

    public interface ISharedPreferencesOnSharedPreferenceChangeListener { void OnSharedPreferenceChanged(ISharedPreferences prefs, string key); }
    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor PutString(string key, string value);
        ISharedPreferencesEditor PutBoolean(string key, bool value);
        ISharedPreferencesEditor PutInt(string key, int value);
        ISharedPreferencesEditor Remove(string key);
        void Apply();
        bool Commit();
    }
    public interface ISharedPreferences
    {
        string GetString(string key, string defValue);
        bool GetBoolean(string key, bool defValue);
        int GetInt(string key, int defValue);
        bool Contains(string key);
        IDictionary<string, object> All { get; }
        ISharedPreferencesEditor Edit();
        void RegisterOnSharedPreferenceChangeListener(ISharedPreferencesOnSharedPreferenceChangeListener l);
        void UnregisterOnSharedPreferenceChangeListener(ISharedPreferencesOnSharedPreferenceChangeListener l);
    }

    /// <summary>Shared preferences kept in one XML file under the device's storage.</summary>
    public class FilePreferences : Java.Lang.Object, ISharedPreferences, ISharedPreferencesEditor
    {
        static FilePreferences instance;
        public static FilePreferences Default => instance ?? (instance = new FilePreferences(Path.Combine(Device.Root, "shared_prefs", "default.xml")));
        readonly string file;
        readonly Dictionary<string, object> map = new Dictionary<string, object>();
        readonly Dictionary<string, object> pending = new Dictionary<string, object>();
        readonly List<ISharedPreferencesOnSharedPreferenceChangeListener> listeners = new List<ISharedPreferencesOnSharedPreferenceChangeListener>();
        FilePreferences(string file)
        {
            this.file = file;
            if (File.Exists(file))
                foreach (var e in XDocument.Load(file).Root.Elements())
                    map[(string)e.Attribute("name")] = e.Name.LocalName == "boolean" ? bool.Parse((string)e.Attribute("value")) : e.Name.LocalName == "int" ? int.Parse((string)e.Attribute("value")) : (object)e.Value;
        }
        /// <summary>
        /// A stored value of another type gives the default here, whereas Android's
        /// SharedPreferences throws ClassCastException.
        /// </summary>
        T Get<T>(string key, T def) { lock (map) return map.TryGetValue(key, out var v) && v is T t ? t : def; }
        public string GetString(string key, string defValue) => Get(key, defValue);
        public bool GetBoolean(string key, bool defValue) => Get(key, defValue);
        public int GetInt(string key, int defValue) => Get(key, defValue);
        public bool Contains(string key) { lock (map) return map.ContainsKey(key); }
        public IDictionary<string, object> All { get { lock (map) return new Dictionary<string, object>(map); } }
        /// <summary>
        /// Every Edit returns this same object, so all editors share one pending map; Android hands
        /// out a new editor with its own changes each time.
        /// </summary>
        public ISharedPreferencesEditor Edit() => this;
        public void RegisterOnSharedPreferenceChangeListener(ISharedPreferencesOnSharedPreferenceChangeListener l) => listeners.Add(l);
        public void UnregisterOnSharedPreferenceChangeListener(ISharedPreferencesOnSharedPreferenceChangeListener l) => listeners.Remove(l);
        ISharedPreferencesEditor Put(string key, object v) { lock (pending) pending[key] = v; return this; }
        public ISharedPreferencesEditor PutString(string key, string value) => Put(key, value);
        public ISharedPreferencesEditor PutBoolean(string key, bool value) => Put(key, value);
        public ISharedPreferencesEditor PutInt(string key, int value) => Put(key, value);
        public ISharedPreferencesEditor Remove(string key) => Put(key, null);
        /// <summary>
        /// Apply writes the file at once, as Commit does, whereas Android applies the change in
        /// memory and writes to disk in the background.
        /// </summary>
        public void Apply() => Commit();
        public bool Commit()
        {
            List<string> changed;
            lock (pending) lock (map)
                {
                    changed = pending.Where(p => !map.TryGetValue(p.Key, out var o) || !Equals(o, p.Value)).Select(p => p.Key).ToList();
                    foreach (var p in pending) if (p.Value == null) map.Remove(p.Key); else map[p.Key] = p.Value;
                    pending.Clear();
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    new XDocument(new XElement("map", map.Select(p => p.Value is string s ? new XElement("string", new XAttribute("name", p.Key), s)
                        : new XElement(p.Value is bool ? "boolean" : "int", new XAttribute("name", p.Key), new XAttribute("value", p.Value))))).Save(file);
                }
            foreach (var k in changed) foreach (var l in listeners.ToList()) Device.RunOnUi(() => l.OnSharedPreferenceChanged(this, k));
            return true;
        }
    }
}

namespace Android.Content.Res
{
    public class Resources : Java.Lang.Object
    {
        internal static readonly Resources Instance = new Resources();
        public Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics();
        /// <summary>
        /// A missing string throws a plain Exception here, whereas Android throws
        /// Resources.NotFoundException.
        /// </summary>
        public string GetString(int id) => Device.Text(Device.Value("string", Device.ResName(id))?.Value) ?? throw new Exception("no string " + id);
        public string[] GetStringArray(int id) => Device.Value("array", Device.ResName(id)).Elements().Select(e => Device.Text(e.Value)).ToArray();
        public Android.Graphics.Color GetColor(int id) => Parse(Device.Text(Device.Value("color", Device.ResName(id)).Value));
        internal static Android.Graphics.Color Parse(string hex)
        {
            var v = Convert.ToUInt32(hex.TrimStart('#'), 16);
            if (hex.Length <= 7) v |= 0xFF000000;
            return new Android.Graphics.Color((int)((v >> 16) & 255), (int)((v >> 8) & 255), (int)(v & 255), (int)(v >> 24));
        }
        /// <summary>
        /// Any id gives an empty Drawable in this stub, whereas Android throws
        /// Resources.NotFoundException for an unknown id.
        /// </summary>
        public Android.Graphics.Drawables.Drawable GetDrawable(int id) => new Android.Graphics.Drawables.Drawable();
    }
    public class AssetManager : Java.Lang.Object
    {
        internal static readonly AssetManager Instance = new AssetManager();
        public AssetFileDescriptor OpenFd(string name)
        {
            var path = Path.Combine(Device.AssetsDir, name);
            if (!File.Exists(path)) throw new FileNotFoundException(name);
            return new AssetFileDescriptor(name, path);
        }
    }
}

namespace Android.Util
{
    /// <summary>
    /// The density is fixed at 1, whereas Android reports the screen's real density.
    /// </summary>
    public class DisplayMetrics : Java.Lang.Object { public float Density = 1; }
    public enum ComplexUnitType { Px, Dip, Sp }
    public static class TypedValue
    {
        /// <summary>
        /// The unit is ignored and the value is always multiplied by the density; Android returns
        /// Px values unchanged and scales Sp by the font scale.
        /// </summary>
        public static float ApplyDimension(ComplexUnitType unit, float value, DisplayMetrics metrics) => value * metrics.Density;
    }
}

namespace Android.App
{
    using Android.Content;
    using Android.OS;

    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityAttribute : Attribute
    {
        public string Label, Theme;
        public bool MainLauncher;
        public SoftInput WindowSoftInputMode;
        public Android.Content.PM.ScreenOrientation ScreenOrientation;
        public Android.Content.PM.ConfigChanges ConfigurationChanges;
    }

    public class Application : Context
    {
        public static Context Context { get; } = new Application();
    }

    public class Activity : Context
    {
        public View Content;
        public Intent Intent { get; set; }
        public bool IsFinishing { get; private set; }
        public string Title { get; set; }
        public Window Window { get; } = new Window();
        public Application Application => (Application)Android.App.Application.Context;
        public LayoutInflater LayoutInflater => LayoutInflater.FromContext(this);
        public View CurrentFocus => Content;
        internal bool resumed;

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnStart() { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnStop() { }
        protected virtual void OnRestart() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnNewIntent(Intent intent) { }
        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults) { }
        public virtual void OnBackPressed() { Finish(); }
        public virtual bool OnKeyDown(Keycode keyCode, KeyEvent e)
        {
            if (keyCode == Keycode.Back) { OnBackPressed(); return true; }
            return false;
        }
        internal void Key(Keycode k) => OnKeyDown(k, new KeyEvent(KeyEventActions.Down, k));

        public void SetContentView(int layoutId) => Content = LayoutInflater.Inflate(layoutId, null);
        public View FindViewById(int id) => Content?.FindViewById(id);
        public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);
        public void RunOnUiThread(Action a) => Device.RunOnUi(a);
        /// <summary>
        /// Does nothing here; Android recreates the options menu.
        /// </summary>
        public void InvalidateOptionsMenu() { }
        public void Finish()
        {
            if (IsFinishing) return;
            IsFinishing = true;
            Device.Post(() =>
            {
                bool top = Device.Stack.LastOrDefault() == this;
                if (resumed) StandInPause();
                OnStop(); OnDestroy();
                Device.Stack.Remove(this);
                if (Device.Stack.Count == 0) { Device.Post(() => { if (Device.Stack.Count == 0) Device.Stop(); }); return; } // unless it started another
                if (top && !Device.AtHome) { Device.Top.StandInRestart(); Device.Top.StandInResume(); }
            });
        }

        public void StandInPause() { resumed = false; OnPause(); }
        public void StandInStop() => OnStop();
        public void StandInRestart() { OnRestart(); OnStart(); }
        public void StandInResume() { resumed = true; OnResume(); }
        public void StandInNewIntent(Intent i) => OnNewIntent(i);

        internal static void Start(Intent intent)
        {
            if (intent.Component == null) { Device.Print("activity: " + intent.Action); return; }
            Device.Post(() =>
            {
                var below = Device.Stack.LastOrDefault(a => !a.IsFinishing);
                var existing = Device.Stack.LastOrDefault(a => !a.IsFinishing && a.GetType() == intent.Component);
                if (existing != null && (intent.Flags & ActivityFlags.NewTask) != 0)
                {
                    if (Device.AtHome) { Device.AtHome = false; Device.Print("activity: " + existing.GetType().Name); existing.StandInRestart(); existing.StandInResume(); }
                    return;
                }
                if (below != null && below.resumed) below.StandInPause();
                var act = (Activity)System.Activator.CreateInstance(intent.Component);
                act.Intent = intent;
                Device.Stack.Add(act);
                Device.AtHome = false;
                Device.Print("activity: " + act.GetType().Name);
                act.OnCreate(null);
                if (act.IsFinishing) return;
                act.OnStart();
                act.StandInResume();
                if (below != null && !below.IsFinishing) below.OnStop();
            });
        }
    }

    public class PendingIntent : Java.Lang.Object
    {
        public Intent Intent;
        /// <summary>
        /// The request code and flags are ignored, and each call gives a new object, whereas
        /// Android may return or update an existing matching PendingIntent.
        /// </summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, int flags) => new PendingIntent { Intent = intent };
    }

    public enum DialogButtonType { Positive = -1, Negative = -2, Neutral = -3 }

    /// <summary>A dialog window: title, a message in a view with the id "message", a custom view,
    /// items and buttons. It sits over the activity until dismissed.</summary>
    public class Dialog : Java.Lang.Object, IDialogInterface
    {
        public string Title;
        public View Content;
        internal string[] items;
        internal int checkedItem = -1;
        internal EventHandler<DialogClickEventArgs> itemClick;
        internal readonly Dictionary<int, Button> buttons = new Dictionary<int, Button>();
        internal bool cancelable = true;
        IDialogInterfaceOnCancelListener cancelListener;
        IDialogInterfaceOnShowListener showListener;
        public event EventHandler CancelEvent;
        public Window Window { get; } = new Window();
        public bool IsShowing => Device.Overlays.Contains(this);
        protected Context context;
        public Dialog(Context c) { context = c; Content = new LinearLayout(c); }

        public virtual void Show()
        {
            if (IsShowing) return;
            Device.Overlays.Add(this);
            Device.Print("dialog: " + Title);
            showListener?.OnShow(this);
        }
        public void Dismiss() => Device.RunOnUi(() => Device.Overlays.Remove(this));
        public void Cancel()
        {
            // Cancel does nothing on a non-cancelable dialog here, whereas Android's Dialog.cancel
            // ignores that flag, which only governs the back key and outside touches.
            if (!cancelable) return;
            cancelListener?.OnCancel(this);
            CancelEvent?.Invoke(this, EventArgs.Empty);
            Dismiss();
        }
        public void SetTitle(int id) => SetTitle(context.GetString(id));
        public void SetTitle(string t) => Title = t;
        public void SetMessage(string m) => Message(m);
        public void SetCancelable(bool c) => cancelable = c;
        /// <summary>
        /// Ignored in this stub; on Android it decides whether a touch outside the dialog cancels
        /// it.
        /// </summary>
        public void SetCanceledOnTouchOutside(bool c) { }
        public void SetOnCancelListener(IDialogInterfaceOnCancelListener l) => cancelListener = l;
        public void SetOnShowListener(IDialogInterfaceOnShowListener l) => showListener = l;
        public View FindViewById(int id) => Content.FindViewById(id);
        public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);
        public Button GetButton(int which) => buttons.TryGetValue(which, out var b) ? b : null;

        internal void Message(string m)
        {
            var g = (ViewGroup)Content;
            var tv = g.Children.OfType<TextView>().FirstOrDefault(v => v.Id == Android.Resource.Id.Message);
            if (tv == null) g.AddView(tv = new TextView(context) { Id = Android.Resource.Id.Message }, 0);
            tv.Text = m;
        }
        internal void Button(int which, string text, EventHandler<DialogClickEventArgs> handler)
        {
            var b = new Button(context) { Text = text };
            b.DefaultClick = () => { handler?.Invoke(this, new DialogClickEventArgs { Which = which }); Dismiss(); };
            buttons[which] = b;
        }
        internal void Choose(int n)
        {
            if (items == null) throw new Exception("no items");
            checkedItem = n;
            itemClick?.Invoke(this, new DialogClickEventArgs { Which = n });
        }
        internal void Press(string which)
        {
            var b = GetButton(which == "positive" ? -1 : which == "negative" ? -2 : -3) ?? throw new Exception("no button " + which);
            b.PerformClick();
        }
        internal void DumpExtra()
        {
            if (items != null) for (int i = 0; i < items.Length; i++) Device.Print("  " + i + ": " + items[i] + (i == checkedItem ? " *" : ""));
            foreach (var b in buttons.OrderBy(b => -b.Key)) Device.Print("  button " + (b.Key == -1 ? "positive" : b.Key == -2 ? "negative" : "neutral") + " \"" + b.Value.Text + "\"");
        }
    }

    public class AlertDialog : Android.Support.V7.App.AlertDialog
    {
        public AlertDialog(Context c) : base(c) { }
        public new class Builder
        {
            protected readonly AlertDialog d;
            readonly Context c;
            public Builder(Context context) { c = context; d = new AlertDialog(context); }
            public Builder SetTitle(int id) { d.Title = c.GetString(id); return this; }
            public Builder SetTitle(string t) { d.Title = t; return this; }
            public Builder SetMessage(int id) { d.Message(c.GetString(id)); return this; }
            public Builder SetMessage(string m) { d.Message(m); return this; }
            public Builder SetView(View v) { ((ViewGroup)d.Content).AddView(v); return this; }
            public Builder SetCancelable(bool b) { d.cancelable = b; return this; }
            public Builder SetPositiveButton(int id, EventHandler<DialogClickEventArgs> h) => SetPositiveButton(c.GetString(id), h);
            public Builder SetPositiveButton(string t, EventHandler<DialogClickEventArgs> h) { d.Button(-1, t, h); return this; }
            public Builder SetNegativeButton(int id, EventHandler<DialogClickEventArgs> h) => SetNegativeButton(c.GetString(id), h);
            public Builder SetNegativeButton(string t, EventHandler<DialogClickEventArgs> h) { d.Button(-2, t, h); return this; }
            public Builder SetNeutralButton(int id, EventHandler<DialogClickEventArgs> h) => SetNeutralButton(c.GetString(id), h);
            public Builder SetNeutralButton(string t, EventHandler<DialogClickEventArgs> h) { d.Button(-3, t, h); return this; }
            public Builder SetSingleChoiceItems(string[] items, int check, EventHandler<DialogClickEventArgs> h) { d.items = items; d.checkedItem = check; d.itemClick = h; return this; }
            public AlertDialog Create() => d;
            public AlertDialog Show() { d.Show(); return d; }
        }
    }

    public enum ProgressDialogStyle { Spinner, Horizontal }
    public class ProgressDialog : AlertDialog
    {
        public ProgressDialog(Context c) : base(c) { ((ViewGroup)Content).AddView(new ProgressBar(c) { Id = Android.Resource.Id.Progress }); }
        public static ProgressDialog Show(Context c, string title, string message)
        {
            var d = new ProgressDialog(c) { Title = title };
            d.Message(message);
            d.Show();
            return d;
        }
        /// <summary>
        /// Ignored in this stub: the dialog always holds one ProgressBar, whatever style is set.
        /// </summary>
        public void SetProgressStyle(ProgressDialogStyle s) { }
    }
}

namespace Android.Content.PM
{
    [Flags] public enum ConfigChanges { Keyboard = 16, KeyboardHidden = 32, Navigation = 64, Orientation = 128, ScreenSize = 1024 }
    public enum ScreenOrientation { Unspecified = -1, Landscape = 0, Portrait = 1 }
}
