/*
 * List adapter for the user list, where each item is a string array. The array holds a name, a
 * subtitle, a third field that marks the row when not empty, and, in five-element items, two
 * timestamps. GetView fills a listScreenItemUser row and shows the times only when App.WorkPeriod
 * is "1". It tints and bolds the row that is App.CurrentUser while App.ListSelected is set.
 * ContactFilter matches typed text against name and subtitle in itemsOriginal and replaces items
 * with the matches. The arrays cross the Java filter boundary wrapped in JavaHolder through
 * ObjectExtensions.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Widget;
using Android.Graphics;
using Android.Views;
using Android.Content.Res;
using System.Linq;
using Android.Graphics.Drawables;
using Java.Lang;
using Android.Text;

namespace WorkTime
{
    public class HomeScreenAdapterUsers : BaseAdapter<string[]>
    {
        /// <summary>
        /// itemsOriginal keeps the full list for filtering, while items is what is shown; the
        /// constructor points both at the same list.
        /// </summary>
        public List<string[]> itemsOriginal;
        public List<string[]> items;
        Activity context;
        public override long GetItemId(int position)
        {
            return position;
        }
        public override string[] this[int position]
        {
            get { return items[position]; }
        }
        public override int Count
        {
            get { return items.Count; }
        }

        /// <summary>
        /// Formats times as hours and minutes in the device's default time zone.
        /// </summary>
        private Java.Text.SimpleDateFormat _df = new Java.Text.SimpleDateFormat("HH:mm");
        public HomeScreenAdapterUsers(Activity context, List<string[]> items)
        {
            this.context = context;
            this.items = items;
            this.itemsOriginal = items;

            // The filter keeps this adapter and writes its results back into items.
            Filter = new ContactFilter(this);
        }
        public override Android.Views.View GetView(int position, Android.Views.View convertView, ViewGroup parent)
        {
                     
            string[] item = items[position];
            View view = context.LayoutInflater.Inflate(Resource.Layout.listScreenItemUser, null);
            TextView tv_item_number = view.FindViewById<TextView>(Resource.Id.textViewItemNumber);
            // The row number is one-based, so position 0 shows 1; after filtering it counts within
            // the filtered list.
            tv_item_number.Text = (position+1).ToString();
            TextView title = view.FindViewById<TextView>(Resource.Id.textViewItemTitle);

            title.Text = item[0];
            TextView sub = view.FindViewById<TextView>(Resource.Id.textViewItemSub);
           
            sub.Text = item[1];


            
            LinearLayout layoutTime = view.FindViewById<LinearLayout>(Resource.Id.layoutItemTime);

            TextView tvIn = view.FindViewById<TextView>(Resource.Id.textViewItemInTime);
            TextView tvOut = view.FindViewById<TextView>(Resource.Id.layoutItemOutTime);
            
            TextView tvTotal= view.FindViewById<TextView>(Resource.Id.layoutItemTotal);

            // The subtitle is hidden when empty or while App.CurrentFragmentNumber is 1.
            if (sub.Text == "" || App.CurrentFragmentNumber == 1)
            {
                sub.Visibility = ViewStates.Gone;
            }
            else
            {
                sub.Visibility = ViewStates.Visible;
            }

            // item[3] and item[4] are parsed as longs, reduced by 78319 and multiplied by 1000 to
            // give Java milliseconds; for example, 78379 gives 60000 ms after the epoch.
            if (item.Length == 5 && App.WorkPeriod == "1")
            {
                if (item[3] != "")
                {
                    layoutTime.Visibility = ViewStates.Visible;
                    try
                    {
                        // A parse or format failure leaves the inflated text in place; the two
                        // times are tried separately, so a bad end time still shows the start.
                        tvIn.Text = _df.Format(new Java.Util.Date(((long.Parse(item[3]) - 78319) * 1000)));
                    }
                    catch
                    { }
                    try
                    {
                        tvOut.Text = _df.Format(new Java.Util.Date(((long.Parse(item[4]) - 78319) * 1000)));
                    }
                    catch
                    { }
                }
            }


            TableLayout tableLayoutItem = (TableLayout)view.FindViewById(Resource.Id.itemUser);
            TextView tv_time_end_exists = view.FindViewById<TextView>(Resource.Id.textViewTimeEnd);
            // A non-empty third field shows the Work_Launde label and tints the row.
            if (item[2] != "")
            {
                tv_time_end_exists.Visibility = ViewStates.Visible;
                tv_time_end_exists.Text = App.MainActivity.GetString(Resource.String.Work_Launde);
                tableLayoutItem.SetBackgroundColor(App.MainActivity.Resources.GetColor(Resource.Color.colorPrimaryLigth));
                
            }
            else
            {
                tv_time_end_exists.Visibility = ViewStates.Gone;
            }

            // Reference comparison against App.CurrentUser. The selected row gets the darker tint
            // when the third field is set, and all its text turns bold.
            if (item == App.CurrentUser && App.ListSelected)
            {
                if (item[2] != "")
                {
                    tableLayoutItem.SetBackgroundColor(App.MainActivity.Resources.GetColor(Resource.Color.colorPrimaryLigthDark));
                }
                else
                {
                    tableLayoutItem.SetBackgroundColor(App.MainActivity.Resources.GetColor(Resource.Color.colorPrimaryLight));
                }
                title.Typeface = Android.Graphics.Typeface.DefaultBold;
                tv_item_number.Typeface = Android.Graphics.Typeface.DefaultBold;
                sub.Typeface = Android.Graphics.Typeface.DefaultBold;
                tv_time_end_exists.Typeface = Android.Graphics.Typeface.DefaultBold;
                tvIn.Typeface = Android.Graphics.Typeface.DefaultBold;
                tvOut.Typeface = Android.Graphics.Typeface.DefaultBold;
                tvTotal.Typeface = Android.Graphics.Typeface.DefaultBold;
                
            }
            return view;
        }

        //--------------------FILTER BEGIN---------------------------
        public Filter Filter
        {
            get;
            private set;
        }
    }

    /// <summary>
    /// Android Filter that searches the user adapter's full list and publishes the matches back
    /// into its items.
    /// </summary>
    public class ContactFilter : Filter
    {
        private readonly HomeScreenAdapterUsers _adapter;

        public ContactFilter(HomeScreenAdapterUsers adapter)
        {
            _adapter = adapter;
        }
        protected override FilterResults PerformFiltering(Java.Lang.ICharSequence constraint)
        {
            var returnObj = new FilterResults();
            var filteredItems = new List<string[]>();

            // Falls back to the shown list when no full list is stored.
            if (_adapter.itemsOriginal == null)
                _adapter.itemsOriginal = _adapter.items;

            // A null constraint returns results with no values set.
            if (constraint == null) return returnObj;

            if (_adapter.itemsOriginal != null && _adapter.itemsOriginal.Any())
            {
                // Case-insensitive substring match on name or subtitle, so "ec" matches
                // "Reception".
                filteredItems.AddRange(
                    _adapter.itemsOriginal.Where(
                        contact => contact[0].ToLower().Contains(constraint.ToString().ToLower()) || contact[1].ToLower().Contains(constraint.ToString().ToLower())));
            }


            // Each string[] is wrapped in a JavaHolder so the list can travel inside the Java
            // FilterResults object.
            returnObj.Values = Java.Lang.Object.FromArray(filteredItems.Select(r => r.ToJavaObject()).ToArray());
            returnObj.Count = filteredItems.Count;
            // Disposes the constraint to release its Java handle.
            constraint.Dispose();

            return returnObj;
        }
        protected override void PublishResults(ICharSequence constraint, FilterResults results)
        {
            // Unwraps each JavaHolder back into a string[]; ToNetObject disposes each wrapper, and
            // the using disposes the array object.
            using (var values = results.Values)
                _adapter.items = values.ToArray<Java.Lang.Object>().Select(r => r.ToNetObject<string[]>()).ToList();

            // items now holds the filtered list, while itemsOriginal keeps the full one for the
            // next search.
            _adapter.NotifyDataSetChanged();

            // Don't do this and see GREF counts rising
            constraint.Dispose();
            results.Dispose();
        }
    }

    public class JavaHolder : Java.Lang.Object
    {
        /// <summary>
        /// Holds the managed object so it can be passed where a Java.Lang.Object is required.
        /// </summary>
        public readonly object Instance;
        public JavaHolder(object instance)
        {
            Instance = instance;
        }
    }

    public static class ObjectExtensions
    {
        public static Java.Lang.Object ToJavaObject<TObject>(this TObject value)
        {
            // A null reference becomes a Java null rather than a holder; value types are always
            // wrapped, even at their default value.
            if (Equals(value, default(TObject)) && !typeof(TObject).IsValueType)
                return null;

            return new JavaHolder(value);
        }

        public static TObject ToNetObject<TObject>(this Java.Lang.Object value)
        {
            if (value == null)
                return default(TObject);

            // Only a JavaHolder can be unwrapped; any other Java object throws.
            if (!(value is JavaHolder))
                throw new InvalidOperationException(
                    "Unable to convert to .NET object. Only Java.Lang.Object created with .ToJavaObject() can be converted.");

            // The holder is disposed after the cast, even when the cast throws, so the caller must
            // not reuse it.
            try { return (TObject)((JavaHolder)value).Instance; }
            finally { value.Dispose(); }
        }
    }
}
