// Stand-in for Android.Views and Android.Widget: views built from the app's layout XML, with ids
// from its Resource class, text, colours, visibility, click/long-click/key handlers, lists with
// adapters, menus, popups and toasts. Nothing is drawn: `screen` prints the visible views.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.Content;
using StandIn;

namespace Android.Views
{
    public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }
    [Flags] public enum GravityFlags { Center = 17, Start = 8388611, Left = 3 }
    [Flags] public enum WindowManagerFlags { KeepScreenOn = 128, ShowWhenLocked = 524288, DismissKeyguard = 4194304, TurnScreenOn = 2097152, Fullscreen = 1024 }
    public enum WindowFeatures { NoTitle = 1 }
    [Flags] public enum SoftInput { StateAlwaysHidden = 3, StateAlwaysVisible = 5, AdjustResize = 16 }
    public enum Keycode { Back = 4, Enter = 66 }
    public enum KeyEventActions { Down = 0, Up = 1 }
    public class KeyEvent : Java.Lang.Object
    {
        public KeyEvent(KeyEventActions action, Keycode code) { Action = action; KeyCode = code; }
        public KeyEventActions Action { get; }
        public Keycode KeyCode { get; }
    }
    public enum ScrollbarStyles { InsideOverlay = 0, InsideInset = 16777216 }
    /// <summary>
    /// GlobalLayout is never raised in this stub, unlike Android, which raises it after each layout
    /// pass.
    /// </summary>
    public class ViewTreeObserver : Java.Lang.Object { public event EventHandler GlobalLayout; }
    public class Window : Java.Lang.Object
    {
        /// <summary>
        /// RequestFeature always returns true, and AddFlags and SetSoftInputMode do nothing here.
        /// Android applies the feature, the window flags and the soft-input mode to the window.
        /// </summary>
        public bool RequestFeature(WindowFeatures f) => true;
        public void AddFlags(WindowManagerFlags f) { }
        public void SetSoftInputMode(SoftInput mode) { }
    }
    public interface IMenuItem
    {
        int ItemId { get; }
        string TitleFormatted { get; }
        bool IsChecked { get; }
        IMenuItem SetChecked(bool c);
    }
    public interface IMenu { IMenuItem GetItem(int index); }

    /// <summary>A menu read from a menu resource.</summary>
    public class Menu : Java.Lang.Object, IMenu
    {
        public class Item : Java.Lang.Object, IMenuItem
        {
            internal Menu menu;
            public int ItemId { get; set; }
            public string TitleFormatted { get; set; }
            public bool IsChecked { get; set; }
            /// <summary>
            /// SetChecked(true) here unchecks every other item of the menu. In Android, only items
            /// in a group with single-choice checking behave this way.
            /// </summary>
            public IMenuItem SetChecked(bool c)
            {
                if (c) foreach (var i in menu.Items) i.IsChecked = false;
                IsChecked = c; return this;
            }
        }
        public readonly List<Item> Items = new List<Item>();
        public Menu(int id)
        {
            foreach (var e in XDocument.Load(Device.ResFile("menu", id)).Descendants().Where(e => e.Name.LocalName == "item"))
                Items.Add(new Item { menu = this, ItemId = Device.ResId("id", Attr(e, "id").Split('/').Last()), TitleFormatted = Device.Text(Attr(e, "title")) });
        }
        internal static string Attr(XElement e, string name) => (string)e.Attributes().FirstOrDefault(a => a.Name.LocalName == name);
        public IMenuItem GetItem(int index) => Items[index];
    }

    public class View : Java.Lang.Object
    {
        public View(Context context) { Context = context; }
        public Context Context { get; }
        public int Id { get; set; }
        public string IdName => Id == 0 ? null : Device.ResName(Id);
        public ViewStates Visibility { get; set; }
        public virtual bool Enabled { get; set; } = true;
        public bool Focusable { get; set; } = true;
        public ViewGroup Parent { get; internal set; }
        /// <summary>
        /// Width and Height are fixed at 1280 by 720 in this stub. In Android they are the measured
        /// size of the view, and 0 before layout.
        /// </summary>
        public int Width => 1280;
        public int Height => 720;
        public ViewGroup.LayoutParams LayoutParameters { get; set; }
        public Android.Graphics.Color BackgroundColor;
        public Java.Lang.Object Tag { get; set; }
        public Java.Lang.Object WindowToken => this;
        public event EventHandler Click;
        public event EventHandler<LongClickEventArgs> LongClick;
        public event EventHandler<KeyEventArgs> KeyPress;
        internal Action DefaultClick;

        public class LongClickEventArgs : EventArgs { public bool Handled { get; set; } = true; }
        public class KeyEventArgs : EventArgs
        {
            public KeyEventArgs(Keycode k, KeyEvent e) { KeyCode = k; Event = e; }
            public bool Handled { get; set; } = true;
            public Keycode KeyCode { get; }
            public KeyEvent Event { get; }
        }

        /// <summary>True when this view and all its parents are visible.</summary>
        internal bool Shown => Visibility == ViewStates.Visible && (Parent == null || Parent.Shown);
        internal IEnumerable<View> All() => new[] { this }.Concat(this is ViewGroup g ? g.Children.SelectMany(c => c.All()) : Enumerable.Empty<View>());
        internal virtual string Describe() => "";
        /// <summary>
        /// This one throws on a disabled view and returns true even when no Click handler exists.
        /// Android's performClick does not check Enabled, and it returns false when no click
        /// listener is set.
        /// </summary>
        public bool PerformClick()
        {
            if (!Enabled) throw new Exception(IdName + " is disabled");
            if (Click != null) Click(this, EventArgs.Empty); else DefaultClick?.Invoke();
            return true;
        }
        /// <summary>
        /// This always returns true, whatever the handler set in Handled. Android returns whether
        /// the long click was consumed.
        /// </summary>
        public bool PerformLongClick() { LongClick?.Invoke(this, new LongClickEventArgs()); return true; }
        internal void Key(Keycode k)
        {
            foreach (var a in new[] { KeyEventActions.Down, KeyEventActions.Up })
                KeyPress?.Invoke(this, new KeyEventArgs(k, new KeyEvent(a, k)));
        }
        public View FindViewById(int id) => All().FirstOrDefault(v => v.Id == id);
        public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);
        /// <summary>
        /// RequestFocus always returns true here, and SetBackgroundDrawable does nothing. Android
        /// moves focus and reports whether the view took it, and it sets the background.
        /// </summary>
        public bool RequestFocus() => true;
        public void SetBackgroundColor(Android.Graphics.Color c) => BackgroundColor = c;
        public void SetBackgroundDrawable(Android.Graphics.Drawables.Drawable d) { }
        public ViewTreeObserver ViewTreeObserver { get; } = new ViewTreeObserver();
        public ScrollbarStyles ScrollBarStyle { get; set; }
        public bool HorizontalScrollBarEnabled { get; set; }
    }

    public class ViewGroup : View
    {
        public ViewGroup(Context c) : base(c) { }
        public readonly List<View> Children = new List<View>();
        public void AddView(View v) => AddView(v, Children.Count);
        public void AddView(View v, int index) { v.Parent?.RemoveView(v); v.Parent = this; Children.Insert(index, v); }
        public void RemoveView(View v) { Children.Remove(v); v.Parent = null; }
        public class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1, WrapContent = -2;
            public int Width, Height;
            public LayoutParams(int w, int h) { Width = w; Height = h; }
        }
        public class MarginLayoutParams : LayoutParams
        {
            public MarginLayoutParams(int w, int h) : base(w, h) { }
            /// <summary>
            /// The margins are dropped here, unlike Android's MarginLayoutParams, which stores
            /// them.
            /// </summary>
            public void SetMargins(int l, int t, int r, int b) { }
        }
    }

    /// <summary>Builds views from the app's layout XML.</summary>
    public class LayoutInflater : Java.Lang.Object
    {
        readonly Context context;
        LayoutInflater(Context c) { context = c; }
        public static LayoutInflater FromContext(Context c) => new LayoutInflater(c);
        public View Inflate(int layoutId, ViewGroup root) => Inflate(layoutId, root, root != null);
        public View Inflate(int layoutId, ViewGroup root, bool attach)
        {
            var v = Build(XDocument.Load(Device.ResFile("layout", layoutId)).Root);
            if (attach) root.AddView(v);
            return v;
        }
        static readonly Dictionary<string, Type> types = typeof(View).Assembly.GetTypes().Where(t => typeof(View).IsAssignableFrom(t)).GroupBy(t => t.Name).ToDictionary(g => g.Key, g => g.First());
        View Build(XElement e)
        {
            var name = e.Name.LocalName.Split('.').Last();
            var type = types.TryGetValue(name, out var t) ? t : e.HasElements ? typeof(ViewGroup) : typeof(View);
            var v = (View)Activator.CreateInstance(type, context);
            string A(string n) => Menu.Attr(e, n);
            if (A("id") != null) v.Id = Device.ResId("id", A("id").Split('/').Last());
            v.Visibility = A("visibility") == "gone" ? ViewStates.Gone : A("visibility") == "invisible" ? ViewStates.Invisible : ViewStates.Visible;
            if (A("enabled") == "false") v.Enabled = false;
            if (v is Android.Widget.TextView tv) { tv.Text = Device.Text(A("text")) ?? ""; tv.Hint = Device.Text(A("hint")); }
            if (v is Android.Widget.CompoundButton cb) cb.Checked = A("checked") == "true";
            if (v is Android.Support.Design.Widget.NavigationView nav && A("menu") != null) nav.Menu = new Menu(Device.ResId("menu", A("menu").Split('/').Last()));
            if (v is ViewGroup g) foreach (var c in e.Elements()) g.AddView(Build(c));
            return v;
        }
    }
}

namespace Android.Views.InputMethods
{
    public enum HideSoftInputFlags { None = 0, ImplicitOnly = 1, NotAlways = 2 }
    public class InputMethodManager : Java.Lang.Object
    {
        public bool HideSoftInputFromWindow(Java.Lang.Object token, HideSoftInputFlags f) => true;
    }
}

namespace Android.Text
{
    [Flags] public enum InputTypes { ClassText = 1, ClassNumber = 2, TextVariationPassword = 128, TextFlagMultiLine = 131072 }
    public interface IInputFilter { }
    public class InputFilterLengthFilter : Java.Lang.Object, IInputFilter { public readonly int Max; public InputFilterLengthFilter(int max) { Max = max; } }
}

namespace Android.Widget
{
    using Android.Views;

    public class TextView : View
    {
        public TextView(Context c) : base(c) { }
        string text = "";
        public event EventHandler<Android.Text.TextChangedEventArgs> TextChanged;
        public virtual string Text
        {
            get => text;
            set
            {
                value = value ?? "";
                int max = filters.OfType<Android.Text.InputFilterLengthFilter>().Select(f => f.Max).DefaultIfEmpty(int.MaxValue).Min();
                if (value.Length > max) value = value.Substring(0, max);
                if (value == text) return;
                text = value; TextChanged?.Invoke(this, new Android.Text.TextChangedEventArgs(value));
            }
        }
        public string Hint { get; set; }
        public Android.Text.InputTypes InputType { get; set; }
        public GravityFlags Gravity { get; set; }
        public Android.Graphics.Typeface Typeface { get; set; }
        public Java.Lang.Object KeyListener { get; set; } = new Java.Lang.Object();
        public Android.Text.Method.IMovementMethod MovementMethod { get; set; }
        Android.Text.IInputFilter[] filters = new Android.Text.IInputFilter[0];
        public void SetFilters(Android.Text.IInputFilter[] f) => filters = f;
        public Java.Lang.ICharSequence TextFormatted { get => new Java.Lang.String(Text); set => Text = value?.ToString(); }
        /// <summary>
        /// Padding and SetSelection are ignored here, while Android applies both to the view.
        /// </summary>
        public void SetPadding(int l, int t, int r, int b) { }
        public int Length() => Text.Length;
        public void SetSelection(int i) { }
        public void Append(string s) => Text += s;
        internal override string Describe() => " \"" + (InputType.HasFlag(Android.Text.InputTypes.TextVariationPassword) ? new string('•', Text.Length) : Text).Replace("\r", "").Replace("\n", "\\n") + "\"";
    }
    public class EditText : TextView { public EditText(Context c) : base(c) { } }
    public class Button : TextView { public Button(Context c) : base(c) { } }
    public class CompoundButton : Button
    {
        public CompoundButton(Context c) : base(c) { DefaultClick = () => Checked = !Checked; }
        public bool Checked { get; set; }
        internal override string Describe() => base.Describe() + (Checked ? " [on]" : " [off]");
    }
    public class ImageView : View
    {
        public ImageView(Context c) : base(c) { }
        public Android.Graphics.Bitmap Bitmap;
        public void SetImageBitmap(Android.Graphics.Bitmap b) => Bitmap = b;
        internal override string Describe() => Bitmap == null ? "" : " [photo]";
    }
    public class ImageButton : ImageView { public ImageButton(Context c) : base(c) { } }
    public class ProgressBar : View
    {
        public ProgressBar(Context c) : base(c) { }
        public Android.Graphics.Drawables.Drawable IndeterminateDrawable { get; } = new Android.Graphics.Drawables.Drawable();
    }
    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context c) : base(c) { }
        public new class LayoutParams : MarginLayoutParams { public LayoutParams(int w, int h) : base(w, h) { } }
    }
    public class FrameLayout : ViewGroup { public FrameLayout(Context c) : base(c) { } }
    public class TableLayout : LinearLayout { public TableLayout(Context c) : base(c) { } }
    public class TableRow : LinearLayout { public TableRow(Context c) : base(c) { } }

    public enum ToastLength { Short = 0, Long = 1 }
    public class Toast : Java.Lang.Object
    {
        string text;
        /// <summary>
        /// The duration is ignored, and Show only prints the text, where Android displays the toast
        /// for a short or long time.
        /// </summary>
        public static Toast MakeText(Context c, string text, ToastLength l) => new Toast { text = text };
        public static Toast MakeText(Context c, int id, ToastLength l) => new Toast { text = c.GetString(id) };
        public void Show() => Device.Print("toast: " + text);
    }

    public interface IListAdapter { int Count { get; } View GetView(int position, View convertView, ViewGroup parent); event EventHandler Changed; }
    public abstract class BaseAdapter : Java.Lang.Object, IListAdapter
    {
        public abstract int Count { get; }
        public abstract long GetItemId(int position);
        public abstract View GetView(int position, View convertView, ViewGroup parent);
        public event EventHandler Changed;
        public void NotifyDataSetChanged() => Changed?.Invoke(this, EventArgs.Empty);
    }
    public abstract class BaseAdapter<T> : BaseAdapter { public abstract T this[int position] { get; } }
    public class ArrayAdapter<T> : BaseAdapter<T>
    {
        readonly Context context; readonly List<T> items;
        /// <summary>
        /// Both constructors copy the items and ignore the layout id. So later changes to the
        /// caller's list are not seen, unlike Android's ArrayAdapter, which keeps the given list.
        /// </summary>
        public ArrayAdapter(Context c, int layout, T[] items) { context = c; this.items = items.ToList(); }
        public ArrayAdapter(Context c, int layout, IList<T> items) { context = c; this.items = items.ToList(); }
        public override int Count => items.Count;
        public override T this[int position] => items[position];
        public override long GetItemId(int position) => position;
        /// <summary>
        /// Each call builds a new TextView and ignores convertView. Android's ArrayAdapter inflates
        /// the given layout and reuses convertView when it is passed.
        /// </summary>
        public override View GetView(int position, View convertView, ViewGroup parent) => new TextView(context) { Text = items[position]?.ToString() };
    }

    public enum ChoiceMode { None = 0, Single = 1, Multiple = 2 }
    public class AdapterView : ViewGroup
    {
        public AdapterView(Context c) : base(c) { }
        public class ItemClickEventArgs : EventArgs
        {
            public ItemClickEventArgs(View v, int position, long id) { View = v; Position = position; Id = id; }
            public View View { get; } public int Position { get; } public long Id { get; }
        }
        public class ItemLongClickEventArgs : ItemClickEventArgs
        {
            public ItemLongClickEventArgs(View v, int position, long id) : base(v, position, id) { }
            public bool Handled { get; set; } = true;
        }
    }
    public class ListView : AdapterView
    {
        public ListView(Context c) : base(c) { }
        IListAdapter adapter;
        public IListAdapter Adapter { get => adapter; set => adapter = value; }
        public ChoiceMode ChoiceMode { get; set; }
        public int CheckedItemPosition { get; private set; } = -1;
        public event EventHandler<ItemClickEventArgs> ItemClick;
        public event EventHandler<ItemLongClickEventArgs> ItemLongClick;
        internal int Count => adapter?.Count ?? 0;
        readonly Dictionary<int, View> rows = new Dictionary<int, View>();
        /// <summary>The row view the adapter gives now (convertView is the one it gave before).</summary>
        internal View Row(int i)
        {
            rows.TryGetValue(i, out var old);
            var v = adapter.GetView(i, old, this);
            v.Parent = this;
            return rows[i] = v;
        }
        void Check(int i, int n) { if (i < 0 || i >= Count) throw new Exception("no row " + n); if (!Enabled) throw new Exception(IdName + " is disabled"); }
        internal void ClickItem(int n)
        {
            Check(n - 1, n);
            if (ChoiceMode == ChoiceMode.Single) CheckedItemPosition = n - 1;
            ItemClick?.Invoke(this, new ItemClickEventArgs(Row(n - 1), n - 1, n - 1));
        }
        internal void LongClickItem(int n)
        {
            Check(n - 1, n);
            ItemLongClick?.Invoke(this, new ItemLongClickEventArgs(Row(n - 1), n - 1, n - 1));
        }
        /// <summary>
        /// SetSelection does nothing here. Android scrolls the list to the position and selects it.
        /// </summary>
        public void SetSelection(int position) { }
    }

    public class FilterResults : Java.Lang.Object
    {
        public Java.Lang.Object Values { get; set; }
        public int Count { get; set; }
    }
    public abstract class Filter : Java.Lang.Object
    {
        protected abstract FilterResults PerformFiltering(Java.Lang.ICharSequence constraint);
        protected abstract void PublishResults(Java.Lang.ICharSequence constraint, FilterResults results);
        /// <summary>Filters as Android does: the work off the UI thread, the results published on it.</summary>
        public void InvokeFilter(string constraint)
        {
            System.Threading.Tasks.Task.Run(() =>
            {
                var r = PerformFiltering(constraint == null ? null : new Java.Lang.String(constraint));
                Device.Post(() => PublishResults(new Java.Lang.String(constraint ?? ""), r));
            });
        }
    }

    public class PopupMenu : Java.Lang.Object
    {
        public class MenuItemClickEventArgs : EventArgs { public IMenuItem Item { get; set; } public bool Handled { get; set; } = true; }
        readonly Context context;
        public Android.Views.Menu Menu { get; private set; }
        public event EventHandler<MenuItemClickEventArgs> MenuItemClick;
        public PopupMenu(Context c, View anchor) { context = c; }
        public void Inflate(int menuRes) => Menu = new Android.Views.Menu(menuRes);
        public void Show() { Device.Overlays.Add(this); Device.Print("popup menu"); }
        public void Dismiss() => Device.Overlays.Remove(this);
        internal void Click(string id)
        {
            var item = Menu.Items.FirstOrDefault(i => Device.ResName(i.ItemId) == id) ?? throw new Exception("no menu item " + id);
            Dismiss();
            MenuItemClick?.Invoke(this, new MenuItemClickEventArgs { Item = item });
        }
    }

    public class PopupWindow : Java.Lang.Object
    {
        public PopupWindow(Context c) { }
        public View ContentView { get; set; }
        public bool Focusable { get; set; }
        public int Height { get; set; }
        public int Width { get; set; }
        public void ShowAtLocation(View parent, GravityFlags g, int x, int y) { Device.Overlays.Add(this); Device.Print("popup"); }
        public void Dismiss() => Device.RunOnUi(() => Device.Overlays.Remove(this));
    }
}

namespace Android.Text
{
    public class TextChangedEventArgs : EventArgs
    {
        public TextChangedEventArgs(string t) { Text = t; }
        public IEnumerable<char> Text { get; }
    }
}
namespace Android.Text.Method
{
    public interface IMovementMethod { }
    public class ScrollingMovementMethod : Java.Lang.Object, IMovementMethod { }
    public class LinkMovementMethod : Java.Lang.Object, IMovementMethod { public static IMovementMethod Instance { get; } = new LinkMovementMethod(); }
}
namespace Android.Text
{
    public class SpannableString : Java.Lang.Object, Java.Lang.ICharSequence
    {
        readonly string s;
        public SpannableString(string s) { this.s = s; }
        public override string ToString() => s;
        public IEnumerator<char> GetEnumerator() => s.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => s.GetEnumerator();
    }
}
namespace Android.Text.Util
{
    [Flags] public enum MatchOptions { WebUrls = 1, EmailAddresses = 2, All = 15 }
    /// <summary>
    /// AddLinks adds no links and always returns true. Android's Linkify adds link spans and
    /// returns true only when it found a match.
    /// </summary>
    public static class Linkify { public static bool AddLinks(Android.Text.SpannableString s, MatchOptions m) => true; }
}
namespace Android.Net
{
    /// <summary>FragmentMain imports this namespace; nothing in it is called.</summary>
    public abstract class Uri : Java.Lang.Object { }
}
