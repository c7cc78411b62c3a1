/*
 * List adapter for the history screen, binding TableItemHistory entries to itemListMonitoring
 * rows. GetView shows the photo when there is one, the type and time with a suffix when TimeTV is
 * set, and tints the row that is App.CurrentItemHistory. Remove first changes the SQLite TimeSheet
 * table and only then drops the item from the list. updateHistoryList swaps in a whole new list.
 */
using System.Collections.Generic;
using Android.App;
using Android.Widget;
using Android.Views;

namespace WorkTime
{
    class HomeScreenAdapterHistory : BaseAdapter<TableItemHistory>
    {
        public List<TableItemHistory> items;
         Activity context;
        public override long GetItemId(int position)
        {
            // Position is used as the id, so ids change whenever the list changes.
            return position;
        }
        public override TableItemHistory this[int position]
        {
            get { return items[position]; }
        }
        public override int Count
        {
            get { return items.Count; }
        }
        public HomeScreenAdapterHistory(Activity context, List<TableItemHistory> items)
        {
            this.context = context;
            this.items = items;
        }
        
        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            // A new row is inflated on every call; convertView is ignored.
            View view = context.LayoutInflater.Inflate(Resource.Layout.itemListMonitoring, null);
            // Any failure while binding is swallowed, and the partly filled row is still returned.
            try{
            TableItemHistory item = items[position];

            ImageView photo = view.FindViewById<ImageView>(Resource.Id.imageView);
            TextView text = view.FindViewById<TextView>(Resource.Id.textViewHistoryItem);
            TableLayout tableLayoutItem = (TableLayout)view.FindViewById(Resource.Id.itemHistory);
            photo.SetImageBitmap(item.Photo);

            if (item.Photo == null)
            {
                    photo.Visibility = ViewStates.Gone;
            }
            else
            {
                    photo.Visibility = ViewStates.Visible;
            }

            text.Text = item.Type + ": " + item.Time;
            if (item.TimeTV)
            {
                text.Text = text.Text + "(ТВ)";
            }

            // Reference comparison: only the very object held in App.CurrentItemHistory is tinted.
            if (item == App.CurrentItemHistory)
            {
                    try
                    {
                        tableLayoutItem.SetBackgroundColor(App.MainActivity.Resources.GetColor(Resource.Color.Coral));
                    }
                    catch { } 
                }
            }
                catch { }
            return view;
        }
        public virtual void Remove(TableItemHistory RemoveItem)
        {
            try
            {
                //--------------------REMOVE BEGIN--------------------

                string connectionString = string.Format("Data Source={0};Version=3;", App._fileBD.Path);
                using (var connection = new Mono.Data.Sqlite.SqliteConnection(connectionString))
                {
                    connection.Open();
                    using (var cmd = connection.CreateCommand())
                    {
                        // When In is true the whole row is deleted. Otherwise only the end time,
                        // exact end time, Value3 and end photo are cleared, Sent goes back to '0',
                        // and the row stays.
                        if (RemoveItem.In)
                        {
                            cmd.CommandText = "DELETE FROM TimeSheet WHERE _id = @id";
                        }
                        else if (!RemoveItem.In)
                        {
                            cmd.CommandText = "UPDATE TimeSheet SET WorkEnd = @WorkEnd, ExactTimeEnd = @ExactTimeEnd, Sent = '0', Value3 = @Value3, PhotoEnd = @PhotoEnd WHERE _id =  @id";
                            cmd.Parameters.Add("@WorkEnd", System.Data.DbType.Int32).Value = System.DBNull.Value;
                            cmd.Parameters.Add("@ExactTimeEnd", System.Data.DbType.Int32).Value = System.DBNull.Value;
                            cmd.Parameters.Add("@Value3", System.Data.DbType.String).Value = System.DBNull.Value;
                            cmd.Parameters.Add("@PhotoEnd", System.Data.DbType.Byte).Value = System.DBNull.Value;
                        }
                        // The id parameter is added in both cases, after any case-specific
                        // parameters.
                        cmd.Parameters.Add("@id", System.Data.DbType.Int32).Value = RemoveItem._RowId;
                        cmd.ExecuteNonQuery();
                    }
                }
                // The list changes only after the SQL succeeds; on an exception the item stays and
                // the error is logged with its row id.
                items.Remove(RemoveItem);
                NotifyDataSetChanged();
                //--------------------REMOVE END--------------------
            }
            catch (System.Exception ex)
            {
                StaticVoids.SaveLog("Error delete history (" + RemoveItem._RowId + "): " + ex.Message.Trim().Replace("\r\n", " "));
            }
        }

        public void updateHistoryList(List<TableItemHistory> _items)
        {
            // Keeps the caller's list reference instead of a copy, so later changes the caller
            // makes to it show up here.
            items = _items;
            NotifyDataSetChanged();
        }
    }
}
