// Stand-in for the Android support libraries: v4 fragments and their manager (transactions,
// back stack), ActivityCompat/ContextCompat permissions, AppCompatActivity and its AlertDialog,
// DrawerLayout, NavigationView, and the preference screens (PreferenceFragmentCompat over the
// app's xml/preferences, bound to the file-backed default shared preferences).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using StandIn;

namespace Android.Support.V4.App
{
    using View = Android.Views.View;
    public class Fragment : Java.Lang.Object
    {
        public Bundle Arguments { get; set; }
        public Android.App.Activity Activity { get; internal set; }
        public Context Context => Activity;
        public Android.Content.Res.Resources Resources => Activity.Resources;
        public View View { get; internal set; }
        public int Id { get; internal set; }
        public FragmentManager FragmentManager { get; internal set; }
        FragmentManager child;
        public FragmentManager ChildFragmentManager => child ?? (child = new FragmentManager(Activity, this));
        public string GetString(int id) => Activity.GetString(id);
        public virtual void OnCreate(Bundle savedInstanceState) { }
        public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => null;
        public virtual void OnActivityCreated(Bundle savedInstanceState) { }
        public virtual void OnStart() { }
        public virtual void OnResume() { }
        public virtual void OnPause() { }
        public virtual void OnStop() { }
        public virtual void OnDestroyView() { }
        public virtual void OnDestroy() { }
        /// <summary>
        /// Does nothing here; the support library registers the view so that a long press opens the
        /// fragment's context menu.
        /// </summary>
        public void RegisterForContextMenu(View v) { }
    }

    public class FragmentTransaction : Java.Lang.Object
    {
        readonly FragmentManager fm;
        readonly List<Action> ops = new List<Action>();
        bool back;
        internal FragmentTransaction(FragmentManager fm) { this.fm = fm; }
        public FragmentTransaction Replace(int container, Fragment f) { ops.Add(() => fm.Replace(container, f, back)); return this; }
        public FragmentTransaction Add(int container, Fragment f) { ops.Add(() => fm.Replace(container, f, back, false)); return this; }
        public FragmentTransaction Remove(Fragment f) { ops.Add(() => fm.Remove(f)); return this; }
        public FragmentTransaction AddToBackStack(string name) { back = true; return this; }
        /// <summary>
        /// Always returns 0, where the support library returns the back stack entry's id after
        /// AddToBackStack and a negative number otherwise.
        /// </summary>
        public int Commit() { fm.pending.Add(() => ops.ForEach(o => o())); Device.Post(fm.ExecutePendingTransactionsVoid); return 0; }
    }

    /// <summary>Fragments in containers of the activity's views; Back pops the last transaction
    /// that was added to the back stack.</summary>
    public class FragmentManager : Java.Lang.Object
    {
        readonly Android.App.Activity activity;
        readonly Fragment parent;
        internal readonly List<Action> pending = new List<Action>();
        internal readonly Dictionary<int, List<Fragment>> shown = new Dictionary<int, List<Fragment>>();
        readonly Stack<Action> backStack = new Stack<Action>();
        internal FragmentManager(Android.App.Activity a, Fragment parent = null) { activity = a; this.parent = parent; }
        public FragmentTransaction BeginTransaction() => new FragmentTransaction(this);
        public IList<Fragment> Fragments => shown.Values.SelectMany(l => l).ToList();
        internal void ExecutePendingTransactionsVoid() => ExecutePendingTransactions();
        public bool ExecutePendingTransactions()
        {
            var run = pending.ToList(); pending.Clear();
            run.ForEach(r => r());
            return run.Count > 0;
        }
        public bool PopBackStackImmediate()
        {
            if (backStack.Count == 0) return false;
            backStack.Pop()();
            return true;
        }
        ViewGroup Container(int id) => (ViewGroup)(parent?.View ?? activity.Content).FindViewById(id) ?? throw new Exception("no container " + Device.ResName(id));
        List<Fragment> In(int c) => shown.TryGetValue(c, out var l) ? l : shown[c] = new List<Fragment>();

        internal void Replace(int container, Fragment f, bool back, bool replace = true)
        {
            var old = replace ? In(container).ToList() : new List<Fragment>();
            old.ForEach(Detach);
            Attach(container, f);
            if (back) backStack.Push(() => { Detach(f); old.ForEach(o => Attach(container, o)); });
        }
        internal void Remove(Fragment f) => Detach(f);

        void Attach(int container, Fragment f)
        {
            var g = Container(container);
            f.Activity = activity; f.Id = container; f.FragmentManager = this;
            In(container).Add(f);
            // Each fragment runs through every callback up to OnResume at once, with a null saved
            // state, whatever state the activity is in; the support library moves fragments only
            // as far as the activity's own state.
            f.OnCreate(null);
            f.View = f.OnCreateView(LayoutInflater.FromContext(activity), g, null);
            if (f.View != null) g.AddView(f.View);
            f.OnActivityCreated(null);
            f.OnStart();
            f.OnResume();
        }
        void Detach(Fragment f)
        {
            if (!In(f.Id).Remove(f)) return;
            f.ChildFragmentManager.Fragments.ToList().ForEach(f.ChildFragmentManager.Detach); // a fragment's own fragments go with it
            f.OnPause(); f.OnStop(); f.OnDestroyView();
            if (f.View != null) f.View.Parent?.RemoveView(f.View);
            f.View = null;
            f.OnDestroy();
        }
        internal void Pause() { foreach (var f in Fragments) f.OnPause(); }
        internal void Resume() { foreach (var f in Fragments) f.OnResume(); }
    }

    public class FragmentActivity : Android.App.Activity
    {
        FragmentManager fm;
        public FragmentManager SupportFragmentManager => fm ?? (fm = new FragmentManager(this));
        /// <summary>
        /// Only pause and resume reach fragments, and only this manager's own, not child fragments;
        /// the support library also passes on start and stop and dispatches to child managers.
        /// </summary>
        protected override void OnResume() { base.OnResume(); fm?.Resume(); }
        protected override void OnPause() { base.OnPause(); fm?.Pause(); }
        public override void OnBackPressed()
        {
            if (fm != null && fm.PopBackStackImmediate()) return;
            base.OnBackPressed();
        }
    }

    public static class ActivityCompat
    {
        /// <summary>
        /// Always false, where Android returns true after the user has denied a permission without
        /// asking not to be asked again.
        /// </summary>
        public static bool ShouldShowRequestPermissionRationale(Android.App.Activity a, string permission) => false;
        /// <summary>Asks the user through the device and hands the answer to the activity's callback.</summary>
        public static async void RequestPermissions(Android.App.Activity a, string[] permissions, int requestCode)
        {
            await Device.RequestPermissions(permissions);
            a.OnRequestPermissionsResult(requestCode, permissions, permissions.Select(p => Device.IsGranted(p) ? Android.Content.PM.Permission.Granted : Android.Content.PM.Permission.Denied).ToArray());
        }
    }
}

namespace Android.Support.V4.Content
{
    public static class ContextCompat
    {
        public static Android.Content.PM.Permission CheckSelfPermission(Context c, string permission) =>
            Device.IsGranted(permission) ? Android.Content.PM.Permission.Granted : Android.Content.PM.Permission.Denied;
    }
}

namespace Android.Support.V4.View
{
    public static class GravityCompat { public const int Start = 8388611; }
}

namespace Android.Support.V4.Widget
{
    public class DrawerLayout : ViewGroup
    {
        public DrawerLayout(Context c) : base(c) { }
        /// <summary>
        /// The gravity is ignored and nothing opens or closes, unlike DrawerLayout.
        /// </summary>
        public void CloseDrawer(int gravity) { }
    }
}

namespace Android.Support.Design.Widget
{
    public class NavigationView : FrameLayout
    {
        public NavigationView(Context c) : base(c) { }
        public interface IOnNavigationItemSelectedListener { bool OnNavigationItemSelected(IMenuItem item); }
        public Android.Views.Menu Menu { get; internal set; }
        public Java.Lang.Object ItemIconTintList { get; set; }
        IOnNavigationItemSelectedListener listener;
        /// <summary>
        /// Always null, whatever the index, where NavigationView returns the header view at that
        /// index.
        /// </summary>
        public View GetHeaderView(int i) => null;
        public void SetNavigationItemSelectedListener(IOnNavigationItemSelectedListener l) => listener = l;
        internal void Select(string id) => listener?.OnNavigationItemSelected(Menu.Items.First(i => Device.ResName(i.ItemId) == id));
    }
}

namespace Android.Support.V7.App
{
    public class AppCompatActivity : Android.Support.V4.App.FragmentActivity { }
    public class AlertDialog : Android.App.Dialog
    {
        public AlertDialog(Context c) : base(c) { }
        public class Builder : Android.App.AlertDialog.Builder { public Builder(Context c) : base(c) { } }
    }
}

namespace Android.Preferences
{
    public static class PreferenceManager
    {
        public static ISharedPreferences GetDefaultSharedPreferences(Context c) => FilePreferences.Default;
    }
}

namespace Android.Support.V7.Preferences
{
    using View = Android.Views.View;
    public static class PreferenceManager
    {
        public static ISharedPreferences GetDefaultSharedPreferences(Context c) => FilePreferences.Default;
        /// <summary>Writes the XML's android:defaultValue of each key that has no value yet.</summary>
        public static void SetDefaultValues(Context c, int xmlId, bool readAgain)
        {
            // The readAgain argument is ignored, so every call fills each key that has no value,
            // whereas the library with readAgain false does this only the first time.
            var ed = FilePreferences.Default.Edit();
            foreach (var e in PreferenceFragmentCompat.Xml(xmlId).Descendants())
            {
                string key = Android.Views.Menu.Attr(e, "key"), def = Android.Views.Menu.Attr(e, "defaultValue");
                if (key == null || def == null || FilePreferences.Default.Contains(key)) continue;
                if (e.Name.LocalName.EndsWith("SwitchPreferenceCompat")) ed.PutBoolean(key, def == "true"); else ed.PutString(key, Device.Text(def));
            }
            ed.Apply();
        }
    }

    public class Preference : Java.Lang.Object
    {
        public string Key { get; internal set; }
        public string Title { get; set; }
        public string Summary { get; set; }
        public bool Visible { get; set; } = true;
        public bool Enabled { get; set; } = true;
        internal string Default;
        public event EventHandler<PreferenceChangeEventArgs> PreferenceChange;
        public event EventHandler<PreferenceClickEventArgs> PreferenceClick;
        public class PreferenceChangeEventArgs : EventArgs
        {
            public PreferenceChangeEventArgs(Preference p, Java.Lang.Object v) { Preference = p; NewValue = v; }
            public Preference Preference { get; } public Java.Lang.Object NewValue { get; } public bool Handled { get; set; } = true;
        }
        public class PreferenceClickEventArgs : EventArgs { public bool Handled { get; set; } = true; }
        protected static ISharedPreferences Prefs => FilePreferences.Default;
        internal bool Change(Java.Lang.Object v)
        {
            var e = new PreferenceChangeEventArgs(this, v);
            PreferenceChange?.Invoke(this, e);
            return e.Handled;
        }
        internal virtual void Click()
        {
            OnClick();
            PreferenceClick?.Invoke(this, new PreferenceClickEventArgs());
        }
        protected virtual void OnClick() { }
        internal virtual void Set(string value) => throw new Exception(Key + " takes no value");
        internal virtual string Value => null;
    }
    public class PreferenceGroup : Preference
    {
        internal readonly List<Preference> items = new List<Preference>();
        public int PreferenceCount => items.Count;
        public Preference GetPreference(int i) => items[i];
        public Preference FindPreference(string key)
        {
            foreach (var p in items) { if (p.Key == key) return p; if (p is PreferenceGroup g && !(p is PreferenceScreen) && g.FindPreference(key) is Preference f) return f; }
            return null;
        }
    }
    public class PreferenceCategory : PreferenceGroup { }
    public class PreferenceScreen : PreferenceGroup { internal PreferenceFragmentCompat fragment; protected override void OnClick() => fragment.OnNavigateToScreen(this); }
    public class TwoStatePreference : Preference
    {
        public bool Checked { get => Prefs.GetBoolean(Key, Default == "true"); set => Prefs.Edit().PutBoolean(Key, value).Apply(); }
        protected override void OnClick() { if (Change(new Java.Lang.Boolean(!Checked))) Checked = !Checked; }
        internal override void Set(string value) { if (bool.Parse(value) != Checked) Click(); }
        internal override string Value => Checked ? "on" : "off";
    }
    public class SwitchPreferenceCompat : TwoStatePreference { }
    public class EditTextPreference : Preference
    {
        public string Text { get => Prefs.GetString(Key, Device.Text(Default)); set => Prefs.Edit().PutString(Key, value).Apply(); }
        internal override void Set(string value) { if (Change(new Java.Lang.String(value))) Text = value; }
        internal override string Value => Title != null && Title.ToLower().Contains("пароль") ? new string('*', (Text ?? "").Length) : Text;
    }
    public class ListPreference : Preference
    {
        internal string[] entries, values;
        public string Value_ => Prefs.GetString(Key, Default);
        public string Entry => Array.IndexOf(values, Value_) is int i && i >= 0 ? entries[i] : null;
        internal override void Set(string value) { if (!values.Contains(value)) throw new Exception("no such value " + value); if (Change(new Java.Lang.String(value))) Prefs.Edit().PutString(Key, value).Apply(); }
        internal override string Value => Value_;
    }

    public abstract class PreferenceFragmentCompat : Android.Support.V4.App.Fragment
    {
        public PreferenceScreen PreferenceScreen { get; private set; }
        public abstract void OnCreatePreferences(Bundle savedInstanceState, string rootKey);
        public virtual void OnNavigateToScreen(PreferenceScreen screen) { }
        /// <summary>
        /// Returns an empty frame that draws no preferences, unlike PreferenceFragmentCompat, which
        /// shows them in a list; the fragment is kept in the frame's Tag.
        /// </summary>
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            OnCreatePreferences(savedInstanceState, null);
            return new FrameLayout(Activity) { Tag = this };
        }
        internal static XElement Xml(int id) => XDocument.Load(Device.ResFile("xml", id)).Root;
        public void AddPreferencesFromResource(int id) => SetPreferencesFromResource(id, null);
        public void SetPreferencesFromResource(int id, string rootKey)
        {
            var root = Xml(id);
            if (rootKey != null) root = root.Descendants().First(e => Android.Views.Menu.Attr(e, "key") == rootKey);
            PreferenceScreen = (PreferenceScreen)Build(root, null);
        }
        Preference Build(XElement e, PreferenceGroup parent)
        {
            string A(string n) => Device.Text(Android.Views.Menu.Attr(e, n));
            var name = e.Name.LocalName.Split('.').Last();
            // Only these five element names get their own type; any other, such as
            // CheckBoxPreference, becomes a plain Preference that takes no value, where the
            // library inflates the class the element names.
            Preference p = name == "PreferenceScreen" ? new PreferenceScreen { fragment = this } : name == "PreferenceCategory" ? new PreferenceCategory()
                : name == "SwitchPreferenceCompat" ? new SwitchPreferenceCompat()
                : name == "EditTextPreference" ? new EditTextPreference() : name == "ListPreference" ? new ListPreference() : new Preference();
            p.Key = A("key"); p.Title = A("title"); p.Summary = A("summary"); p.Default = Android.Views.Menu.Attr(e, "defaultValue");
            if (p is ListPreference l)
            {
                l.entries = Activity.Resources.GetStringArray(Device.ResId("array", Android.Views.Menu.Attr(e, "entries").Split('/').Last()));
                l.values = Activity.Resources.GetStringArray(Device.ResId("array", Android.Views.Menu.Attr(e, "entryValues").Split('/').Last()));
            }
            // A nested PreferenceScreen gets no children, so FindPreference never reaches keys
            // inside it, while the library inflates the whole tree.
            if (p is PreferenceGroup g && (parent == null || !(p is PreferenceScreen))) foreach (var c in e.Elements()) g.items.Add(Build(c, g));
            return p;
        }
        public Preference FindPreference(string key) => PreferenceScreen?.FindPreference(key);

        static PreferenceFragmentCompat Current => Device.Overlays.Count > 0 ? null
            : Device.Top?.Content?.All().Where(v => v.Shown && v.Tag is PreferenceFragmentCompat).Select(v => (PreferenceFragmentCompat)v.Tag).LastOrDefault();
        static IEnumerable<Preference> Shown(PreferenceGroup g) => g.items.Where(p => p.Visible).SelectMany(p => new[] { p }.Concat(p is PreferenceCategory c ? Shown(c) : Enumerable.Empty<Preference>()));
        internal static void Command(string key, string value)
        {
            var p = Shown(Current?.PreferenceScreen ?? throw new Exception("no preference screen")).FirstOrDefault(x => x.Key == key) ?? throw new Exception("no preference " + key);
            if (!p.Enabled) throw new Exception(key + " is disabled");
            if (value == null) p.Click(); else p.Set(value);
        }
        internal static void Dump()
        {
            var f = Current;
            if (f == null) return;
            foreach (var p in Shown(f.PreferenceScreen))
                Device.Print("  " + (p is PreferenceCategory ? "[" + p.Title + "]" : (p.Key ?? "-") + " " + p.GetType().Name + " \"" + p.Title + "\"" + (p.Summary != null ? " (" + p.Summary + ")" : "") + (p.Value != null ? " = " + p.Value : "")));
        }
    }
}
