/*
 * Edits the shared user list App.tableItemsUsers, whose rows are three strings: name, value and
 * marker. Each time the view is created the list is reloaded from the SQLite Users table. The add,
 * edit and delete buttons then change it in memory, and Save replaces every table row with it.
 * Users can also be exported to userlist.txt in the temp directory, or imported into the multiline
 * box and then parsed by Add. ListViewClick stores the selection in App.SelectedItem and
 * App.ListSelected, and EditRow and DeleteRow read it from there.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using Android.Text;
using Android.Text.Method;
using Android.Text.Util;
using Android.Views;
using Android.Widget;
using Mono.Data.Sqlite;
using Plugin.FilePicker;
using Plugin.FilePicker.Abstractions;
using Android.Support.V4.App;
using Ude;
using Android.Content.Res;

namespace WorkTime.Fragments
{

    /// <summary>
    /// Each change to App.tableItemsUsers must be followed by UsersAdapter.NotifyDataSetChanged,
    /// because the adapter wraps that same list instance.
    /// </summary>
    public class FragmentSettings : Android.Support.V4.App.Fragment
    {
        ListView UserslistView;
        /// <summary>
        /// Multiline box that holds imported lines, one user per line; AddRow parses it and then
        /// clears it.
        /// </summary>
        EditText UsersEditTextListUsers;
        /// <summary>
        /// Single-entry box in the form name or name,value, with an optional marker prefix.
        /// </summary>
        EditText UsersEditTextUser;
        string UserNameBlank;

        /// <summary>
        /// Created in OnCreateView before FillListview runs, since FillListview notifies it.
        /// </summary>
        HomeScreenAdapterUsers UsersAdapter;
        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }
        public static FragmentSettings NewInstance()
        {

            return new FragmentSettings { Arguments = new Bundle() };
        }
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.frag_settings, container, false);

            // Marks the second drawer item as checked while this screen is shown.
            App.navigationView.Menu.GetItem(1).SetChecked(true);

            UsersEditTextListUsers = view.FindViewById<EditText>(Resource.Id.EditTextListUsers);
            UsersEditTextListUsers.MovementMethod = new ScrollingMovementMethod();
            UsersEditTextListUsers.ScrollBarStyle = ScrollbarStyles.InsideInset;
            UsersEditTextListUsers.HorizontalScrollBarEnabled = true;
            UsersEditTextUser = view.FindViewById<EditText>(Resource.Id.editTextUserName);
            // Also published through App, so code that holds App can reach the same box.
            App.UsersEditTextUser = UsersEditTextUser;
            UserslistView = view.FindViewById<ListView>(Resource.Id.SettingslistView);
            UserslistView.ChoiceMode = ChoiceMode.Single;
            Button ButtonSave = view.FindViewById<Button>(Resource.Id.buttonSaveUser);
            Button ButtonCancel = view.FindViewById<Button>(Resource.Id.buttonCancelUser);
            Button ButtonAddRow = view.FindViewById<Button>(Resource.Id.buttonAddRow);
            Button ButtonEditRow = view.FindViewById<Button>(Resource.Id.buttonEditRow);
            Button ButtonDeleteRow = view.FindViewById<Button>(Resource.Id.buttonDeleteRow);
            Button ButtonLoadUsers = view.FindViewById<Button>(Resource.Id.buttonLoadUsers);
            ButtonLoadUsers.Click += delegate
            {
                GetUserListFromFile();

            };
            Button ButtonSaveUsers = view.FindViewById<Button>(Resource.Id.buttonSaveUsers);
            ButtonSaveUsers.Click += delegate
            {
                try
                {
                    // The same path is tried first by GetUserListFromFile, so after an export the
                    // Load button reads this file back without opening the picker.
                    string path = App._tempdir.Path + "/userlist.txt";
                    
                    if (App.tableItemsUsers.Count == 0)
                    {
                        Toast.MakeText(App.MainActivity, GetString(Resource.String.NothingToSave), ToastLength.Long).Show();
                    }
                    else
                    {
                        List<string> users = new List<string>();
                        foreach (var user in App.tableItemsUsers)
                        {
                            // Each line is an optional LeftShiftSmall prefix followed by
                            // name;value, e.g. row {"Ann","12",""} becomes "Ann;12". AddUserToList
                            // parses this same form on import.
                            string marker=user[2] == "" ? "" : GetString(Resource.String.LeftShiftSmall);
                            users.Add(marker + user[0] + ";" + user[1]);
                        }
                        // Overwrites any earlier export, one line per row in the current list
                        // order.
                        File.WriteAllLines(path, users);
                        Toast.MakeText(App.MainActivity, GetString(Resource.String.UsersSavedToFile), ToastLength.Long).Show();
                    }
                }
                catch (System.Exception err)
                {
                    Toast.MakeText(App.MainActivity, err.Message, ToastLength.Long).Show();
                }
            };



            // Binds the adapter to the shared list itself, so FillListview can clear and refill it
            // in place.
            UsersAdapter = new HomeScreenAdapterUsers(App.MainActivity, App.tableItemsUsers);
            ButtonAddRow.Click += AddRow;
            ButtonEditRow.Click += EditRow;
            ButtonDeleteRow.Click += DeleteRow;
            ButtonCancel.Click += Cancel;
            ButtonSave.Click += SaveSettings;
            UserNameBlank = base.Resources.GetString(Resource.String.NameBlank);
            UserslistView.RequestFocus();
            UserslistView.Adapter = UsersAdapter;
            UserslistView.ItemClick += new EventHandler<AdapterView.ItemClickEventArgs>(ListViewClick);
            // Reloads from the database each time the view is created, which discards in-memory
            // edits that were never saved.
            FillListview();

            return view;

        }
        public override void OnResume()
        {
            base.OnResume();
            // Records this screen as fragment number 2 and clears the NFC flag on every resume.
            App.CurrentFragmentNumber = 2;
            if (App.isNFC)
            {
                App.isNFC = false;
            }
        }
        /// <summary>
        /// Declared as async void, so exceptions after the await surface only through the outer
        /// catch, which shows them as a file open error.
        /// </summary>
        async void GetUserListFromFile()
        {
            try
            {
                string path = "";
                string pathDefaultUsers = App._tempdir.Path + "/userlist.txt";
                // When the default export exists it always wins and the picker is not shown, so a
                // different file can only be chosen once userlist.txt is absent.
                if (System.IO.File.Exists(pathDefaultUsers))
                {
                    path = pathDefaultUsers;
                 
                }
                else
                {
                    FileData fileData = await CrossFilePicker.Current.PickFile();
                    // A null result means the picker was dismissed without a choice.
                    if (fileData == null)
                        return;
                    path = fileData.FilePath;
                }
                FileInfo fi = new FileInfo(path);
                // Files over 5,000,000 bytes are refused with the same toast as any other open
                // failure.
                if (fi.Length > 5000000)
                {
                    Toast.MakeText(App.MainActivity, "Ошибка открытия файла", ToastLength.Long).Show();
                    return;
                }

                UsersEditTextListUsers.Text = "";
                // The system default encoding remains in use if detection gives no charset or if
                // GetEncoding throws, because the empty catch below ignores the exception.
                System.Text.Encoding code = System.Text.Encoding.Default;
                try
                {
                    using (var file = System.IO.File.OpenRead(path))
                    {
                        // The Ude detector reads the whole stream; Charset stays null when it
                        // cannot decide.
                        CharsetDetector cdet = new CharsetDetector();
                        cdet.Feed(file);
                        cdet.DataEnd();
                        if (cdet.Charset != null)
                        {
                            code = System.Text.Encoding.GetEncoding(cdet.Charset);
                        }
                    }
                }
                catch
                {

                }
                // Opened a second time because the detection pass has already read the first
                // stream to its end.
                using (var file = System.IO.File.OpenRead(path))
                using (var reader = new System.IO.StreamReader(file, code, true, 4096))
                {
                    // Empty lines and lines of 255 characters or more are dropped; kept lines are
                    // joined with "\r\n" into the import box.
                    try
                    {
                        while (reader.Peek() > 0)
                        {
                            string line = reader.ReadLine();
                            if ((line.Length < 255) && (line != ""))
                            {

                                UsersEditTextListUsers.Text = UsersEditTextListUsers.Text + line + "\r\n";
                            }

                        }
                    }
                    catch (System.Exception err)
                    {
                        Toast.MakeText(App.MainActivity, err.ToString(), ToastLength.Long).Show();
                        return;
                    }
                }
            }
            catch
            {
                Toast.MakeText(App.MainActivity, "Ошибка открытия файла", ToastLength.Long).Show();
            }
        }
        /// <summary>
        /// Rebuilds App.tableItemsUsers from the Users table, sorts it and refreshes the adapter.
        /// </summary>
        public void FillListview()
        {
            App.tableItemsUsers.Clear();

            string connectionString = string.Format("Data Source={0};Version=3;", App._fileBD.Path);

            // Open db connection (will create db if not exists)
            using (SqliteConnection conn = new SqliteConnection(connectionString))
            {
                conn.Open();

                // Create new query
                using (var command = conn.CreateCommand())
                {

                    // Columns are read by name. UserName and Value1 are cast straight to string,
                    // so they must hold non-null text, while a NULL Value2 becomes "".
                    command.CommandText = "SELECT * FROM Users";
                    command.CommandType = CommandType.Text;

                    // Execute query
                    SqliteDataReader reader = command.ExecuteReader();

                    // Display results


                    while (reader.Read())
                    {
                        App.tableItemsUsers.Add(new string[]{ (string)reader["UserName"],
                            (string)reader["Value1"],
                            reader["Value2"] == System.DBNull.Value ? "" : (string)reader["Value2"] });
                    }

                    reader.Close();

                }
                // Close db connection
                conn.Close();
                // Marked rows come first, then rows are ordered by name ascending. E.g.
                // {"Bob","","M"} precedes {"Ann","",""} because "".CompareTo("M") is negative.
                App.tableItemsUsers.Sort((a, b) =>
                {
                    int t = b[2].CompareTo(a[2]);
                    if (t != 0) return t;
                    else return a[0].CompareTo(b[0]);
                });

                UsersAdapter.NotifyDataSetChanged();
            }
        }



        /// <summary>
        /// Puts the tapped row into the single-entry box in the same form AddUserToList and EditRow
        /// parse: "name" or "name,value", with the LeftShiftSmall prefix when the marker is set.
        /// </summary>
        void ListViewClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            string[] Column = App.tableItemsUsers[e.Position];
            // Records the position in the current sorted list. After an add without a reload,
            // this index may point to a different row.
            App.SelectedItem = e.Position;
            App.ListSelected = true;

            UsersAdapter.NotifyDataSetChanged();
            if (Column[1] == "")
            {

                UsersEditTextUser.Text = Column[0];
            }
            else
            {
                UsersEditTextUser.Text = Column[0] + "," + Column[1];
            }
            if (Column[2] != "")
                UsersEditTextUser.Text = GetString(Resource.String.LeftShiftSmall) + UsersEditTextUser.Text;

        }
        void AddRow(object senderbutton, EventArgs e)
        {
            // Adding is blocked once the list already exceeds the tier limit. UCount 0 or any
            // unknown value blocks at more than 9 rows, UCount 1 at more than 24, 2 at more than
            // 49 and 3 at more than 100000.
            if (App.tableItemsUsers.Count > (App.UCount == 0 ? 9 : (App.UCount == 1 ? 24 : (App.UCount == 2 ? 49 : (App.UCount == 3 ? 100000 : 9)))))
            {
                var message = GetString(Resource.String.isPremiumButtonText);
                SpannableString messageSpan = new SpannableString(message);
                Linkify.AddLinks(messageSpan, MatchOptions.All);
                TextView textView = new TextView(Activity);
                textView.TextFormatted = messageSpan;
                textView.SetPadding(20, 20, 20, 20);
                textView.MovementMethod = LinkMovementMethod.Instance;

                // The message text is linkified and placed in a custom view with
                // LinkMovementMethod so its links can be tapped.
                AlertDialog alertDialog = new AlertDialog.Builder(Activity)
                    .SetView(textView)
                     .SetPositiveButton("OK", (sender1, args) => { })
                    .Create();
                alertDialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
                alertDialog.Show();
                // Because SetView supplied the content, the standard message view may be missing;
                // the null check covers that.
                TextView tview = (TextView)alertDialog.FindViewById(Resource.Id.message);
                if (tview != null)
                    tview.MovementMethod = LinkMovementMethod.Instance;

                return;
            }
            // The single entry is added first, then every imported line. Each goes through
            // AddUserToList, which skips duplicates.
            if (UsersEditTextUser.Text != "")
            {
                AddUserToList(UsersEditTextUser.Text);

                UsersAdapter.NotifyDataSetChanged();
                UsersEditTextUser.Text = "";
            };
            if (UsersEditTextListUsers.Text != "")
            {
                // Splitting on '\n' leaves a trailing '\r' on each line, and Trim in AddUserToList
                // removes it. Blank pieces are dropped because their first field is empty. The
                // limit was checked only once above, so a bulk add can push the count past it, and
                // SaveSettings checks again.
                var usersString = UsersEditTextListUsers.Text.Split('\n');
                foreach (var user in usersString)
                {
                    AddUserToList(user);
                }

                UsersAdapter.NotifyDataSetChanged();
                UsersEditTextListUsers.Text = "";
            };
        }
        /// <summary>
        /// Overwrites the selected row in place with the parsed box text. Unlike AddUserToList it
        /// does no duplicate check and does not re-sort the list. ListSelected stays set, so
        /// further edits still go to the same index.
        /// </summary>
        void EditRow(object sender, EventArgs e)
        {
            if ((UsersEditTextUser.Text != "") & App.ListSelected)
            {
                // Commas are turned into semicolons, so "name,value" and "name;value" parse the
                // same way.
                string _NameValue = UsersEditTextUser.Text.Replace(",", ";").Trim();
                var LeftShift = GetString(Resource.String.LeftShift);
                var LeftShiftSmall = GetString(Resource.String.LeftShiftSmall);
                string marker = "";
                // The marker is matched case-insensitively, but only its exact and lower-cased
                // spellings are removed. A marked row always stores LeftShift, even when
                // LeftShiftSmall was typed.
                if (_NameValue.ToLower().Contains(LeftShift.ToLower())||
                    _NameValue.ToLower().Contains(LeftShiftSmall.ToLower()))
                {
                    marker = LeftShift;
                    _NameValue = _NameValue.Replace(LeftShift, "").
                        Replace(LeftShiftSmall, "").Replace( LeftShift.ToLower(), ""). Replace(LeftShiftSmall.ToLower(),"");
                }

                // Fields after the second are ignored. E.g. "Ann;12;x" sets name "Ann" and value
                // "12". A single field clears the value.
                var _NameValues = _NameValue.Split(new string[] { ";" }, StringSplitOptions.None);
                if (_NameValues.Length == 1)
                {
                    _NameValues[0] = _NameValues[0].Trim();
                    App.tableItemsUsers[App.SelectedItem][0] = _NameValues[0];
                    App.tableItemsUsers[App.SelectedItem][1] = "";
                    App.tableItemsUsers[App.SelectedItem][2] = marker;
                }
                else if (_NameValues.Length > 1)
                {
                    _NameValues[0] = _NameValues[0].Trim();
                    _NameValues[1] = _NameValues[1].Trim();

                    App.tableItemsUsers[App.SelectedItem][0] = _NameValues[0];
                    App.tableItemsUsers[App.SelectedItem][1] = _NameValues[1];
                    App.tableItemsUsers[App.SelectedItem][2] = marker;
                }


                UsersAdapter.NotifyDataSetChanged();
                UsersEditTextUser.Text = "";
            }
        }
        void DeleteRow(object sender, EventArgs e)
        {
            if (App.ListSelected)
            {
                try
                {
                    // A stale or out-of-range SelectedItem throws here, and the catch silently
                    // ignores it. The removed row's selection ends with it.
                    App.tableItemsUsers.RemoveAt(App.SelectedItem);
                    App.ListSelected = false;
                    UsersAdapter.NotifyDataSetChanged();
                }
                catch
                {
                }
            }

        }
        void Cancel(object sender, EventArgs e)
        {
            // Returns to drawer item 1 without writing to the database. Unsaved changes remain in
            // App.tableItemsUsers until the next FillListview.
            MainActivity.ListItemClicked(1);
        }

        void SaveSettings(object senderbutton, EventArgs e)
        {
            // These limits are one higher than in AddRow, e.g. for UCount 1 saving is refused
            // above 25 rows, while adding stops above 24.
            if (App.tableItemsUsers.Count > (App.UCount == 0 ? 10 : (App.UCount == 1 ? 25 : (App.UCount == 2 ? 50 : (App.UCount == 3 ? 100000 : 10)))))
            {
                var message = GetString(Resource.String.isPremiumButtonText);
                SpannableString messageSpan = new SpannableString(message);
                Linkify.AddLinks(messageSpan, MatchOptions.All);
                TextView textView = new TextView(Activity);
                textView.TextFormatted = messageSpan;
                textView.SetPadding(20, 20, 20, 20);
                textView.MovementMethod = LinkMovementMethod.Instance;

                AlertDialog alertDialog = new AlertDialog.Builder(Activity)
                    .SetView(textView)
                     .SetPositiveButton("OK", (sender1, args) => { })
                    .Create();
                alertDialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);
                alertDialog.Show();
                TextView tview = (TextView)alertDialog.FindViewById(Resource.Id.message);
                if (tview != null)
                    tview.MovementMethod = LinkMovementMethod.Instance;
                return;
            }
            // An empty list is refused, so Save never leaves the Users table empty.
            if (App.tableItemsUsers.Count==0)
            {
                Android.Widget.Toast.MakeText(App.MainActivity, Resources.GetString(Resource.String.UserListIsEmpty), Android.Widget.ToastLength.Long).Show();
                return;
            }
            //insert data
            try
            {
                string connectionString = string.Format("Data Source={0};Version=3;", App._fileBD.Path);
                // Open db connection (will create db if not exists)
                using (SqliteConnection conn = new SqliteConnection(connectionString))
                {
                    conn.Open();

                    using (var command = conn.CreateCommand())
                    {

                        // All existing rows are deleted first and the in-memory list is then
                        // inserted row by row, so the table ends up mirroring the current list
                        // order and content.
                        command.CommandText = "Delete FROM Users";
                        command.CommandType = CommandType.Text;

                        // Execute query
                        command.ExecuteNonQuery();


                        foreach (var user in App.tableItemsUsers)
                        {

                            // The marker is stored in Value2 as text, with "" rather than NULL for
                            // unmarked rows. FillListview reads it back the same way.
                            command.CommandText = "INSERT INTO Users (UserName,Value1,Value2) VALUES (@UserName,@Value1,@Value2)";
                            command.Parameters.Add("@UserName", DbType.String).Value = user[0];
                            command.Parameters.Add("@Value1", DbType.String).Value = user[1];
                            command.Parameters.Add("@Value2", DbType.String).Value = user[2];
                            command.ExecuteNonQuery();

                        }


                    }


                    // Close db connection
                    conn.Close();
                }


                Toast.MakeText(App.MainActivity, Resources.GetString(Resource.String.InformationSaved), ToastLength.Long).Show();
                // Navigation happens only after every insert has succeeded; any exception shows
                // its full text and keeps this screen open.
                MainActivity.ListItemClicked(1);
            }
            catch(Exception err)
            {
                Toast.MakeText(App.MainActivity, err.ToString(), ToastLength.Long).Show();
            }

          
        }

        /// <summary>
        /// Parses one "name[;value]" entry, with an optional marker, and appends it unless it
        /// duplicates an existing row. E.g. "Ann, 12" becomes "Ann; 12", splits to ["Ann"," 12"]
        /// and is added as {"Ann","12",""}.
        /// </summary>
        void AddUserToList(string _UserNameValue)
        {
            _UserNameValue = _UserNameValue.Replace(",", ";").Trim();
            var LeftShift = GetString(Resource.String.LeftShift);
            var LeftShiftSmall = GetString(Resource.String.LeftShiftSmall);
            string marker = "";
            if ((_UserNameValue.ToLower().Contains(LeftShift.ToLower()) ||
                _UserNameValue.ToLower().Contains(LeftShiftSmall.ToLower())))
            {
                marker = LeftShift;
                _UserNameValue = _UserNameValue.Replace(LeftShift, "").
                    Replace(LeftShiftSmall, "").Replace(LeftShift.ToLower(), "").Replace(LeftShiftSmall.ToLower(), "");
            }
         
            var sp = _UserNameValue.Split(new string[] { ";" }, StringSplitOptions.None);
           
            // A blank or marker-only entry has an empty first field and is silently ignored.
            if (sp[0].Trim() == "")
            {
                return;
            }
            else if (sp.Length == 1)
            {
                sp[0] = sp[0].Trim();
                // A name-only entry is skipped when any row already has the same name, compared
                // case-sensitively.
                string[] existing = App.tableItemsUsers.Find(delegate (string[] row)
                {
                    if (row[0] == sp[0])
                        return true;

                    return false;
                });
                if (existing == null)
                {
                    App.tableItemsUsers.Add(new string[] { sp[0], "",marker });
                }

            }
            else if (sp.Length > 1)
            {
                sp[0] = sp[0].Trim();
                sp[1] = sp[1].Trim();
                // With a value, the entry is skipped when its name or its value matches any row.
                // E.g. "Ann;" gives value "", which matches every row whose value is empty.
                string[] existing = App.tableItemsUsers.Find(delegate (string[] row)
                {
                    if ((row[1] == sp[1] )|| (row[0] == sp[0]))
                        return true;

                    return false;
                });
                if (existing == null)
                {
                    App.tableItemsUsers.Add(new string[] { sp[0], sp[1] , marker});
                }
            }
            else
            {
                return;
            }
            
        }
    }
}
