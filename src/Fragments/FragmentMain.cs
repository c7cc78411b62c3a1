/*
 * Drives the main time-clock screen: it loads users from the SQLite Users table into
 * App.tableItemsUsers, lets a user be picked by tap, by typed name or code, or by a scanned
 * barcode, and records arrivals and departures in the TimeSheet table. Picking a user runs
 * UIUpdate, which reads today's TimeSheet rows to fill the history list and to set ButtonInEnable
 * or ButtonOutEnable. Registration then passes a GPS gate fed by GetLocation, an optional WhoTake
 * dialog and an optional 5-second photo wait before TimeRegistration saves. State is shared
 * through static App fields such as CurrentUser, ThisStart, WhoTake, Latitude, Longitude and
 * scanFragment, and through UnicID, which ties a photo timer to the request that started it.
 * OnResume resets the screen, restarts the camera through InitCamScan and begins a new location
 * fix.
 */
using Android.App;
using Android.Content;
using Android.Locations;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Support.V7.App;
using Android.Util;
using Android.Views;
using Android.Widget;
using Java.Text;
using Java.Util;
using Mono.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading;
using System.Timers;

using ZXing;
using ZXing.Mobile;
using ZXing.Net.Mobile.Android;

namespace WorkTime.Fragments
{

    public class FragmentMain : Android.Support.V4.App.Fragment
    {

        /// <summary>
        /// Marker for a time that was not found; UIUpdate starts both times at this value and
        /// compares against it afterwards to decide which button to enable.
        /// </summary>
        string TextNotFix = "";

        /// <summary>
        /// Short format used for the history rows and the IN/OUT labels; OnResume replaces it with
        /// the full date-and-time pattern when App.WorkPeriod is "2", and its time zone is set to
        /// App.LocalTimeZone in OnCreateView and OnResume.
        /// </summary>
        SimpleDateFormat _df = new SimpleDateFormat("HH:mm");
        /// <summary>
        /// Full date-and-time format stored in each history item's CheckTime, which
        /// listViewHistoryLongClick parses back to measure the entry's age.
        /// </summary>
        SimpleDateFormat _dfFull = new SimpleDateFormat("dd.MM.yyyy HH:mm");

        Button Button_IN;
        Button Button_OUT;
        Button ButtonClearSearch;
        Button ButtonSearch;
        /// <summary>
        /// Token for the pending photo wait. Each photo request stores a new Guid here and its
        /// timer captures a copy; the scanner callback and TimeRegistration replace it again, so a
        /// timer whose copy no longer matches knows its request has already been served.
        /// </summary>
        String UnicID = "";

        /// <summary>
        /// Time of the last barcode registration that reached the save step; AutoRegistrationZxing
        /// ignores the same user again within 5 seconds of it.
        /// </summary>
        DateTime LastZxingRegistration = DateTime.Now;
        /// <summary>
        /// Time stamp for AutoRegistration's 5-second repeat check; it is set only when
        /// AutoRegistration finishes without an early return.
        /// </summary>
        DateTime LastAutoRegistration = DateTime.Now;

        HomeScreenAdapterUsers UsersAdapter;
        HomeScreenAdapterHistory HistoryAdapter;

        ListView listViewWorkers;
        ListView listViewHistory;

        TextView TextViewTime_IN;
        TextView TextViewTime_OUT;

        /// <summary>
        /// Most recent photo-wait timer; tmr_Elapsed stops and disposes the timer that fired.
        /// </summary>
        System.Timers.Timer tmr;

        EditText EditTextSearchUser;

        FrameLayout camera_preview;

        /// <summary>
        /// Index in App.tableItemsUsers of the user matched by text or barcode; a Handler callback
        /// scrolls the users list to it 100 ms later.
        /// </summary>
        int currentPosition;

        ImageButton ImageButtonSettingMenu;

        LinearLayout MainLinerlayoutButton;
        LinearLayout MainLinerlayoutMain;
        LinearLayout MainLinerlayoutFrame; 
        LinearLayout linearLayoutSearch;

        /// <summary>
        /// Set by UIUpdate from today's TimeSheet rows, so that after UIUpdate reaches its end
        /// exactly one of the two is true. The registration paths read them to choose between a
        /// start record and an end record.
        /// </summary>
        bool ButtonInEnable;
        bool ButtonOutEnable;

        ListView listViewSelect;
        /// <summary>
        /// Chosen by the settings menu before the period popup opens: true opens the finished
        /// report, false passes it to the share sheet.
        /// </summary>
        bool IsOpenReport;

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        /// <summary>
        /// Creates the fragment with an empty arguments bundle.
        /// </summary>
        public static FragmentMain NewInstance()
        {
            return new FragmentMain { Arguments = new Bundle() };
        }

        /// <summary>
        /// Builds a popup listing the report periods from the SelectArray resource. Clicking a
        /// period shows a progress dialog, builds the report on a background thread, saves it as an
        /// .xlsx file in App._tempdir, then opens or shares it according to IsOpenReport. The popup
        /// is dismissed and focus returns to the search field whether or not the report thread
        /// started.
        /// </summary>
        private PopupWindow popupWindowSelect(Context context)
        {
            PopupWindow popupWindow = new PopupWindow(context);
            String[] periods = Resources.GetStringArray(Resource.Array.SelectArray);

            ArrayAdapter<string> adapter = new ArrayAdapter<string>(context, Android.Resource.Layout.SimpleListItem1, periods);

            listViewSelect = new ListView(context);
            listViewSelect.SetBackgroundColor(Resources.GetColor(Resource.Color.white));
            listViewSelect.Adapter = adapter;

            listViewSelect.ItemClick += (sender, e) =>
            {             
                // ItemClick runs on the UI thread, so the dialog is shown here, and the worker
                // below dismisses it through RunOnUiThread on each of its exit paths.
                ProgressDialog dialog = ProgressDialog.Show(App.MainActivity, "", "Подготовка отчета...");

                try
                {
                    dialog.SetProgressStyle(Android.App.ProgressDialogStyle.Spinner);
                    dialog.SetCancelable(true);
                    dialog.SetCanceledOnTouchOutside(false);
                    dialog.SetOnCancelListener(new ProgressDialogCancel(App.MainActivity, App.MainActivity));
                    dialog.SetOnShowListener(new ProgressDialogShow(App.MainActivity, App.MainActivity, dialog));

                    // Cancelling the dialog only closes it; the report thread keeps running.
                    dialog.CancelEvent += (a, h) => 
                    {
                        App.MainActivity.RunOnUiThread(() =>
                        {
                            dialog.Dismiss();
                        });
                    };

                    // The report work runs off the UI thread and is kept in App._ThreadMakeReport.
                    // StaticVoids.SetDates receives the clicked period position before SaveReport
                    // reads App._FD and App._TD, so this order must be kept.
                    App._ThreadMakeReport = new Thread(() =>
                    {
                      try
                      {
                        StaticVoids.SetDates(e.Position);
                        MemoryStream stream = StaticVoids.SaveReport(App._FD, App._TD, true, "REPORT_PASSWORD_PLACEHOLDER");
                        // A null stream means the period has no records: a toast is shown, the
                        // dialog is closed and nothing is written.
                        if (stream is null)
                        {
                            App.MainActivity.RunOnUiThread(() =>
                            {
                                Toast.MakeText(App.MainActivity, "В заданном периоде не найдено ни одной записи", ToastLength.Long).Show();
                            });
                            App.MainActivity.RunOnUiThread(() =>
                            {
                                dialog.Dismiss();
                            });
                            return;
                        }
                        // The file name combines a WTR_ prefix, App.DeviceName and both period
                        // dates in dd.MM.yyyy form with an .xlsx extension, so reports for
                        // different periods or devices get different names.
                        string _tempfile = App._tempdir.Path + "/WTR_" + App.DeviceName + "_" + string.Format("{0:dd.MM.yyyy}", App._FD) + "-" + string.Format("{0:dd.MM.yyyy}", App._TD) + ".xlsx";

                        // FileMode.Create replaces a file with the same name, so exporting the
                        // same period again overwrites the earlier report.
                        using (var fileStream = new FileStream(_tempfile, FileMode.Create, FileAccess.Write))
                        {
                            stream.CopyTo(fileStream);
                        }

                        App.MainActivity.RunOnUiThread(() =>
                        {
                            dialog.Dismiss();
                        });

                        // App.IsSendReport is raised before the open or share request; neither
                        // Xamarin.Essentials call is awaited, so the thread ends without learning
                        // whether it succeeded.
                        App.IsSendReport = true;
                        if (IsOpenReport)
                        {
                            Xamarin.Essentials.Launcher.OpenAsync(new Xamarin.Essentials.OpenFileRequest
                            {
                                File = new Xamarin.Essentials.ReadOnlyFile(_tempfile)
                            });
                        }
                        else
                        {
                            Xamarin.Essentials.Share.RequestAsync(new Xamarin.Essentials.ShareFileRequest
                            {
                                Title = _tempfile,
                                File = new Xamarin.Essentials.ShareFile(_tempfile)
                            });
                        }
                      }
                      catch (Exception ex)
                      {
                        // Errors are logged with the current user and with line breaks flattened
                        // to spaces, and the dialog is closed so the progress spinner does not
                        // stay on screen.
                        StaticVoids.SaveLog("Error report create (" + App.CurrentUser + "): " + ex.Message.Trim().Replace("\r\n", " "));
                        App.MainActivity.RunOnUiThread(() => { dialog.Dismiss(); });
                      }
                    });
              
                    App._ThreadMakeReport.Start();
                    // The media scan is requested for the temp directory right after the worker
                    // starts, without waiting for the report file.
                    Android.Media.MediaScannerConnection.ScanFile(App.MainActivity, new String[] { App._tempdir.Path }, null, null);
                }
                catch (Exception ex)
                {
                    // Failures while setting up the dialog or starting the thread are logged; the
                    // inner catch keeps a logging failure from escaping the click handler.
                    try { StaticVoids.SaveLog("Error report create (" + App.CurrentUser + "): " + ex.Message.Trim().Replace("\r\n", " ")); }
                    catch { }

                    App.MainActivity.RunOnUiThread(() =>
                    {
                        dialog.Dismiss();
                    });
                }
                popupWindow.Dismiss();
                EditTextSearchUser.RequestFocus();
            };
            // Focusable lets the popup's list receive touch and key input; the popup's height
            // wraps the list.
            popupWindow.Focusable = true;
            popupWindow.Height = ViewGroup.LayoutParams.WrapContent;
            popupWindow.ContentView = listViewSelect;

            return popupWindow;
        }

        /// <summary>
        /// Inflates the layout, registers this instance as App._FragmentMain and wires the
        /// controls. UsersAdapter must exist before FillListview and TimesToList run, because both
        /// call its NotifyDataSetChanged; FillListview must run before TimesToList, which matches
        /// today's TimeSheet rows against the loaded users.
        /// </summary>
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View view = inflater.Inflate(Resource.Layout.content_main, container, false);

            // Marks the first navigation item as the current one.
            App.navigationView.Menu.GetItem(0).SetChecked(true);

            App._FragmentMain = this;

            camera_preview = view.FindViewById<FrameLayout>(Resource.Id.camera_preview);

            ImageButtonSettingMenu = view.FindViewById<ImageButton>(Resource.Id.ImageButtonSettingMenu);
            // The settings button opens a popup menu: users and settings switch screens through
            // MainActivity.ListItemClicked with 2 and 3, the two report items open the period
            // popup, and the reset item restarts the activity.
            ImageButtonSettingMenu.Click += (sender, e) =>
            {
                Android.Widget.PopupMenu _menu = new Android.Widget.PopupMenu(App.MainActivity, ImageButtonSettingMenu);
                _menu.Inflate(Resource.Menu.menu_navigation);
                _menu.MenuItemClick += (s1, arg1) =>
                {
                    if (arg1.Item.ItemId == Resource.Id.MainNavigationMenu_Users)
                    {
                        MainActivity.ListItemClicked(2);
                    }
                    else if (arg1.Item.ItemId == Resource.Id.MainNavigationMenu_Settings)
                    {
                        MainActivity.ListItemClicked(3);
                    }
                    else if (arg1.Item.ItemId == Resource.Id.MainNavigationMenu_GetReport)
                    {
                        // IsOpenReport must be set before the popup is shown, because the period
                        // click reads it once the report is ready; false here means share.
                        IsOpenReport = false;
                        PopupWindow window = popupWindowSelect(App.MainActivity);
                        window.ShowAtLocation(MainLinerlayoutMain, GravityFlags.Center, 0, 0);
                        // Hides the soft keyboard so it does not cover the centred popup;
                        // CurrentFocus can be null, which the null-conditional operator allows
                        // for.
                        Android.Views.InputMethods.InputMethodManager imm = (Android.Views.InputMethods.InputMethodManager)App.MainActivity.GetSystemService(Context.InputMethodService);
                        imm.HideSoftInputFromWindow(App.MainActivity.CurrentFocus?.WindowToken, Android.Views.InputMethods.HideSoftInputFlags.NotAlways);
                    }
                    else if (arg1.Item.ItemId == Resource.Id.MainNavigationMenu_PreviewReport)
                    {
                        IsOpenReport = true;
                        PopupWindow window = popupWindowSelect(App.MainActivity);
                        window.ShowAtLocation(MainLinerlayoutMain, GravityFlags.Center, 0, 0);
                        Android.Views.InputMethods.InputMethodManager imm = (Android.Views.InputMethods.InputMethodManager)App.MainActivity.GetSystemService(Context.InputMethodService);
                        imm.HideSoftInputFromWindow(App.MainActivity.CurrentFocus?.WindowToken, Android.Views.InputMethods.HideSoftInputFlags.NotAlways);
                    }
                    else if (arg1.Item.ItemId == Resource.Id.MainNavigationMenu_ResetApp)
                    {
                        // Finishes the current activity and starts MainActivity again as a new
                        // launcher task, which rebuilds the screen from scratch.
                        App.MainActivity.Finish();
                        Intent _intent = new Intent(App.MainActivity, typeof(MainActivity));
                        _intent.SetAction(Intent.ActionMain);
                        _intent.SetFlags(ActivityFlags.NewTask);
                        _intent.AddCategory(Intent.CategoryLauncher);
                        App.MainActivity.StartActivity(_intent);
                    }
                };
                _menu.Show();
            };

            TextViewTime_IN = view.FindViewById<TextView>(Resource.Id.TextViewTime_IN);
            TextViewTime_OUT = view.FindViewById<TextView>(Resource.Id.TextViewTime_OUT);

            EditTextSearchUser = view.FindViewById<EditText>(Resource.Id.EditTextSearchUser);
            // Pressing Enter with text in the field clears it and hands the text to
            // AutoRegistration, which matches it against names and codes; any other key is marked
            // unhandled so the field processes it normally.
            EditTextSearchUser.KeyPress += (sender, e) =>
            {
                if (e.Event.Action == KeyEventActions.Down && e.KeyCode == Keycode.Enter && EditTextSearchUser.Length() > 0)
                {
                    string searchstr = EditTextSearchUser.Text;
                    EditTextSearchUser.Text = "";

                    AutoRegistration(searchstr);
                }
                else
                {
                    e.Handled = false;
                }
            };
            Button_IN = view.FindViewById<Button>(Resource.Id.ButtonIN);
            Button_IN.Click += SaveWorkStart;
            Button_OUT = view.FindViewById<Button>(Resource.Id.ButtonOUT);
            Button_OUT.Click += SaveWorkEnd;
            ButtonClearSearch = view.FindViewById<Button>(Resource.Id.ButtonClearSearch);
            // Clearing drops the current selection and history, then filtering with the now empty
            // text restores the full users list.
            ButtonClearSearch.Click += (sender, e) =>
            {
                EditTextSearchUser.Text = "";
                ClearViews();
                UsersAdapter.Filter.InvokeFilter(EditTextSearchUser.Text);
            };
            ButtonSearch = view.FindViewById<Button>(Resource.Id.ButtonSearch);
            ButtonSearch.Click += SearchClick;

            listViewHistory = view.FindViewById<ListView>(Resource.Id.listviewHistory);
            listViewHistory.ChoiceMode = ChoiceMode.Single;
            HistoryAdapter = new HomeScreenAdapterHistory(App.MainActivity, App.tableItemsHistory);
            listViewHistory.Adapter = HistoryAdapter;

            // Registers the history list for a context menu; deletion itself is handled by
            // listViewHistoryLongClick.
            RegisterForContextMenu(listViewHistory);

            listViewHistory.ItemLongClick += listViewHistoryLongClick;
          
            listViewWorkers = view.FindViewById<ListView>(Resource.Id.listviewWorkers);
            listViewWorkers.ChoiceMode = ChoiceMode.Single;
            // The adapter wraps App.tableItemsUsers itself, which FillListview, TimesToList and
            // SetStartEndTime change in place, so NotifyDataSetChanged is enough to refresh it.
            UsersAdapter = new HomeScreenAdapterUsers(App.MainActivity, App.tableItemsUsers);
         
            listViewWorkers.RequestFocus();
            listViewWorkers.Adapter = UsersAdapter;

            listViewWorkers.ItemClick += ListViewClick;

            FillListview();
            TimesToList();

            // The formats use App.LocalTimeZone, so stored stamps display in the configured zone
            // instead of the device's default zone.
            _df.TimeZone = App.LocalTimeZone;
            _dfFull.TimeZone = App.LocalTimeZone;

            MainLinerlayoutButton = view.FindViewById<LinearLayout>(Resource.Id.MainLinerlayoutButton);
            MainLinerlayoutMain = view.FindViewById<LinearLayout>(Resource.Id.MainLinerlayoutMain);
            MainLinerlayoutFrame = view.FindViewById<LinearLayout>(Resource.Id.MainLinerlayoutFrame);

            linearLayoutSearch = view.FindViewById<LinearLayout>(Resource.Id.linearLayoutSearch);

            return view;
        }

        private void listViewHistoryLongClick(object sender, AdapterView.ItemLongClickEventArgs e)
        {
            var _selectItem = HistoryAdapter.items[e.Position];
            // Deleting is allowed only within 60 seconds of the entry's CheckTime; older entries,
            // or a CheckTime that fails to parse, are ignored. CheckTime keeps minutes only, so
            // the age counts from the start of that minute: an entry made at 10:00:50 shows 10:00,
            // and a long-press at 10:01:01 measures 61 seconds and does nothing.
            try { if ((DateTime.Now - DateTime.Parse(_selectItem.CheckTime)).TotalSeconds > 60) { return; } } catch { return; }
                        
            // The chosen entry is stored in App.CurrentItemHistory and the adapter is refreshed so
            // it can show the selection before the confirmation dialog appears.
            App.CurrentItemHistory = _selectItem;
            HistoryAdapter.NotifyDataSetChanged();

            new Android.Support.V7.App.AlertDialog.Builder(this.Activity).
                 SetPositiveButton(Resource.String.DeleteAlertDialogButton, (p, args) =>
                 {
                     // After removal, UIUpdate(true) re-reads today's rows from the database and
                     // resets the buttons and time labels.
                     HistoryAdapter.Remove(App.CurrentItemHistory);
                     UIUpdate(true);
                 }).
                 SetNegativeButton(Resource.String.CancelAlertDialogButton, (r, args) => { }).
                 SetMessage("Удалить данную запись?").
                 SetTitle("Внимание!").
                 Show();

        }

        /// <summary>
        /// Sets the preview height to its width times App.CamScale, then unsubscribes itself so it
        /// runs for one layout pass; a 720 px wide preview with CamScale 0.75 becomes 540 px tall.
        /// </summary>
        private void SetCameraPreviewSize(object sender, EventArgs e)
        {
            int _fixwidth = camera_preview.Width;
            camera_preview.LayoutParameters = new LinearLayout.LayoutParams(_fixwidth, Convert.ToInt32(_fixwidth * App.CamScale));
            camera_preview.ViewTreeObserver.GlobalLayout -= SetCameraPreviewSize;                       
        }

        /// <summary>
        /// Searching with an empty field does nothing; otherwise the selection is cleared before
        /// the users list is filtered, so a user the filter hides does not stay selected.
        /// </summary>
        void SearchClick(object sender, EventArgs e)
        {
            if (EditTextSearchUser.Length() > 0)
            {
                ClearViews();
                UsersAdapter.Filter.InvokeFilter(EditTextSearchUser.Text);
            }
        }

        /// <summary>
        /// Resets the selection shared through App, disables both registration buttons and blanks
        /// the time labels. The history list is cleared and the adapter notified only when the list
        /// holds items.
        /// </summary>
        void ClearViews()
        {
            App.CurrentUser = null;
            App.SelectedItem = 0;
            App.ListSelected = false;

            Button_IN.Enabled = false;
            Button_OUT.Enabled = false;

            TextViewTime_IN.Text = "";
            TextViewTime_OUT.Text = "";

            if (App.tableItemsHistory.Count > 0)
            {
                App.tableItemsHistory.Clear();
                HistoryAdapter.NotifyDataSetChanged();
            }
        }

        /// <summary>
        /// This runs on the scanner callback thread, so UI changes are marshalled with
        /// RunOnUiThread. The sound on missing GPS is not.
        /// </summary>
        private bool AutoRegistrationZxing(string searchstr)
        {
            // Runs the same case-insensitive match as AutoRegistration against the user name
            // (column 0) or code (column 1). It returns true only when TimeRegistration should go
            // on to save with the scanned frame; a repeat within 5 seconds, a missing GPS fix or
            // the WhoTake path return false, as does finding no usable match.
            foreach (string[] item in App.tableItemsUsers)
            {
                if (item[0].ToLower() == searchstr.ToLower() || item[1].ToLower() == searchstr.ToLower())
                {
                    try
                    {
                        if (App.CurrentUser == item)
                        {
                            // The reference check works because App.CurrentUser holds the very
                            // array taken from App.tableItemsUsers. If a badge was saved at
                            // 12:00:00, the same badge at 12:00:03 is dropped (3 < 5), while the
                            // same badge at 12:00:06 goes through.
                            if (DateTime.Now.Subtract(LastZxingRegistration).TotalSeconds < 5) { return false; }
                        }

                        // currentPosition is the index in the full users list, not in the filtered
                        // adapter.
                        currentPosition = App.tableItemsUsers.IndexOf(item);
                        App.CurrentUser = item;
                        App.ListSelected = true;
                        App.MainActivity.RunOnUiThread(() =>
                        {
                            UsersAdapter.NotifyDataSetChanged();
                        });

                        // UIUpdate runs here on the scanner thread: its database read sets
                        // ButtonInEnable and ButtonOutEnable, which the branches below rely on,
                        // and it posts its own view changes to the UI thread.
                        UIUpdate(true);

                        // GetLocation only starts a background fix and returns at once, so the
                        // check below sees whatever coordinates an earlier fix stored; OnResume
                        // resets them to 0, which counts as no fix.
                        GetLocation(10);

                        if (App.DenyRegisterWithoutGPS)
                        {
                            if (App.Latitude == 0 || App.Longitude == 0)
                            {
                                App.MainActivity.RunOnUiThread(() => { Toast.MakeText(App.MainActivity, "Ошибка получения GPS координат, попробуйте снова", ToastLength.Long).Show(); });
                                if (App.SoundEnable) { StaticVoids.PlaySoundAsync("error.mp3"); }
                                return false;
                            }
                        }

                        // A non-empty column 2 marks a user who needs another person chosen in the
                        // WhoTake dialog. The direction is decided here, and returning false stops
                        // TimeRegistration; saving resumes when the dialog's positive button calls
                        // AutoRegistration.
                        if (App.CurrentUser[2] != "")
                        {
                            if (ButtonInEnable) { App.ThisStart = true; } else if (ButtonOutEnable) { App.ThisStart = false; }
                            WhoTake();
                            return false;
                        }

                        // The controls stay disabled while the record is written; TimeRegistration
                        // or its error path enables them again.
                        if (ButtonInEnable)
                        {
                            App.ThisStart = true;
                            App.MainActivity.RunOnUiThread(() =>
                            {
                                listViewWorkers.Enabled = false;
                                Button_IN.Enabled = false;
                                Button_OUT.Enabled = false;
                                EditTextSearchUser.Enabled = false;
                                ButtonSearch.Enabled = false;
                            });
                        }
                        else if (ButtonOutEnable)
                        {
                            App.ThisStart = false;
                            App.MainActivity.RunOnUiThread(() =>
                            {
                                listViewWorkers.Enabled = false;
                                Button_IN.Enabled = false;
                                Button_OUT.Enabled = false;
                                EditTextSearchUser.Enabled = false;
                                ButtonSearch.Enabled = false;
                            });
                        }

                        // The Handler is created inside RunOnUiThread so it posts to the main
                        // looper; the 100 ms delay lets the adapter refresh before the list
                        // scrolls to the matched user.
                        App.MainActivity.RunOnUiThread(() =>
                        {
                            Handler handler = new Handler();
                            Action runnable = new Action(() =>
                            {
                                try
                                {
                                    listViewWorkers.SetSelection(currentPosition);
                                    EditTextSearchUser.RequestFocus();
                                }
                                catch (Exception) { }
                            });
                            handler.PostDelayed(runnable, 100);
                        });


                        return true;
                    }
                    catch (Exception e)
                    {
                        // An exception shows its text in a toast and the loop moves on to the next
                        // user.
                        App.MainActivity.RunOnUiThread(() =>
                        {
                            Toast.MakeText(App.MainActivity, e.ToString(), ToastLength.Long).Show();
                        });
                    }
                }
            }
            // Reached when the loop finishes without an earlier return.
            return false;
        }

        public void AutoRegistration(string searchstr)
        {
            // Matches typed or hardware-scanner text against names and codes and registers the
            // matched user, choosing start or end from UIUpdate's result. It runs on the UI
            // thread, so views are touched directly. When App.GetPhoto is set, the save waits for
            // a camera frame with a 5-second timeout; otherwise TimeRegistration runs at once with
            // the "nofoto" marker.
            foreach (string[] item in App.tableItemsUsers)
            {
                if (item[0].ToLower() == searchstr.ToLower() || item[1].ToLower() == searchstr.ToLower())
                {
                    try
                    {
                        if (App.CurrentUser == item)
                        {
                            // LastAutoRegistration changes only when this method reaches its end,
                            // so the 5-second window counts from the last call that did not return
                            // early.
                            if (DateTime.Now.Subtract(LastAutoRegistration).TotalSeconds < 5) { return; }
                        }

                        currentPosition = App.tableItemsUsers.IndexOf(item);
                        App.CurrentUser = item;
                        App.ListSelected = true;

                        UsersAdapter.NotifyDataSetChanged();
                        UIUpdate(true);
                        GetLocation(10);
                        
                        if (App.DenyRegisterWithoutGPS)
                        {
                            if (App.Latitude == 0 || App.Longitude == 0)
                            {
                                Toast.MakeText(App.MainActivity, "Ошибка получения GPS координат, попробуйте снова", ToastLength.Long).Show();
                                if (App.SoundEnable) { StaticVoids.PlaySoundAsync("error.mp3"); }
                                return;
                            }
                        }

                        // The WhoTake dialog is skipped when App.WhoTake already holds a name,
                        // which is the case when the dialog's positive button calls back in after
                        // a person was picked. If that button is pressed without a pick, the name
                        // is empty and the dialog opens again.
                        if (App.CurrentUser[2] != "" && App.WhoTake == "")
                        {
                            if (ButtonInEnable) { App.ThisStart = true; } else if (ButtonOutEnable) { App.ThisStart = false; }
                            WhoTake();
                            return;
                        }

                        if (ButtonInEnable)
                        {
                            listViewWorkers.Enabled = false;
                            Button_IN.Enabled = false;
                            Button_OUT.Enabled = false;
                            EditTextSearchUser.Enabled = false;
                            ButtonSearch.Enabled = false;

                            App.ThisStart = true;
                            // GetCurrentImage asks the scanner for a frame, and TimeRegistration
                            // treats a result whose text is "CurrentImage" as that photo. Any
                            // scanner callback within 5 seconds replaces UnicID, so the timer's
                            // captured copy no longer matches and tmr_Elapsed only disposes it;
                            // without a callback the timer runs the no-photo fallback.
                            if (App.GetPhoto)
                            {
                                if (App.scanFragment is object) { App.scanFragment.GetCurrentImage(); }
                                UnicID = Guid.NewGuid().ToString();
                                tmr = new System.Timers.Timer(5000);
                                var _oldUnicID = UnicID;
                                tmr.Elapsed += new ElapsedEventHandler((object sender, ElapsedEventArgs args) => { tmr_Elapsed(sender, _oldUnicID); });
                                tmr.Start();
                            }
                            else
                            {
                                // "nofoto" tells TimeRegistration to go on with a null result and
                                // to skip photo compression.
                                TimeRegistration(null, "nofoto");
                            }
                        }
                        else if (ButtonOutEnable)
                        {
                            listViewWorkers.Enabled = false;
                            Button_IN.Enabled = false;
                            Button_OUT.Enabled = false;
                            EditTextSearchUser.Enabled = false;
                            ButtonSearch.Enabled = false;

                            App.ThisStart = false;

                            if (App.GetPhoto)
                            {
                                if (App.scanFragment is object) { App.scanFragment.GetCurrentImage(); }
                                UnicID = Guid.NewGuid().ToString();
                                tmr = new System.Timers.Timer(5000);
                                var _oldUnicID = UnicID;
                                tmr.Elapsed += new ElapsedEventHandler((object sender, ElapsedEventArgs args) => { tmr_Elapsed(sender, _oldUnicID); });
                                tmr.Start();
                            }
                            else
                            {
                                TimeRegistration(null, "nofoto");
                            }
                        }

                        // Handler() here binds to the UI thread's looper, since this method runs
                        // there; the delayed post scrolls the list after it has redrawn.
                        Handler handler = new Handler();
                        Action runnable = new Action(() =>
                        {
                            try
                            {
                                listViewWorkers.SetSelection(currentPosition);
                                EditTextSearchUser.RequestFocus();
                            }
                            catch (Exception) { }
                        });
                        handler.PostDelayed(runnable, 100);
                    }
                    catch (Exception ex)
                    {
                        // Logging failures are swallowed so the toast with the exception text is
                        // still shown.
                        try { StaticVoids.SaveLog("Error AutoRegistration (" + App.CurrentUser + "): " + ex.Message.Trim().Replace("\r\n", " ")); }
                        catch { }

                        Toast.MakeText(App.MainActivity, ex.ToString(), ToastLength.Long).Show();
                    }
                }
            }

            LastAutoRegistration = DateTime.Now;
            // Focus returns to the search field so the next code can be typed or scanned straight
            // away.
            EditTextSearchUser.RequestFocus();
        }

        /// <summary>
        /// Handler for the OUT button. A missing GPS fix under App.DenyRegisterWithoutGPS stops it
        /// before any control is disabled, so the screen stays usable; otherwise the controls are
        /// locked, App.ThisStart is set false and the end is saved through WhoTake, through the
        /// photo wait or directly.
        /// </summary>
        void SaveWorkEnd(object sender, EventArgs e)
        {
            GetLocation(10);

            if (App.DenyRegisterWithoutGPS)
            {
                if (App.Latitude == 0 || App.Longitude == 0)
                {
                    Toast.MakeText(App.MainActivity, "Ошибка получения GPS координат, попробуйте снова", ToastLength.Long).Show();
                    if (App.SoundEnable) { StaticVoids.PlaySoundAsync("error.mp3"); }
                    return;
                }
            }

            listViewWorkers.Enabled = false;
            Button_IN.Enabled = false;
            Button_OUT.Enabled = false;
            EditTextSearchUser.Enabled = false;
            ButtonSearch.Enabled = false;

            App.ThisStart = false;

            // Users with a non-empty column 2 go through WhoTake; the controls stay disabled until
            // one of the dialog's buttons enables them again.
            if (App.CurrentUser[2] != "")
            {
                WhoTake();
                return;
            }

            if (App.GetPhoto)
            {
                if (App.scanFragment is object) { App.scanFragment.GetCurrentImage(); }
                UnicID = Guid.NewGuid().ToString();
                var _oldUnicID = UnicID;
                tmr = new System.Timers.Timer(5000);
                tmr.Elapsed += new ElapsedEventHandler((object a, ElapsedEventArgs args) => { tmr_Elapsed(a, _oldUnicID); });
                tmr.Start();
            }
            else
            {
                TimeRegistration(null, "nofoto");
            }
        }

        /// <summary>
        /// Tapping a user starts a location fix early, so coordinates may be ready by the time a
        /// button is pressed. The adapter indexer is used because the position refers to the
        /// filtered list; App.SelectedItem stores that filtered position.
        /// </summary>
        void ListViewClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            try
            {
                GetLocation(10);

                var _selectItem = UsersAdapter[e.Position];
                
                App.CurrentUser = _selectItem;
                App.SelectedItem = e.Position;
                App.ListSelected = true;

                UsersAdapter.NotifyDataSetChanged();

                UIUpdate(true);
            }
            catch (Exception ex)
            {
                Toast.MakeText(App.MainActivity, ex.ToString(), ToastLength.Long).Show();
            }
        }

        /// <summary>
        /// Rebuilds App.tableItemsHistory from today's TimeSheet rows for App.CurrentUser and sets
        /// ButtonInEnable and ButtonOutEnable from the last row read. It can run on the scanner
        /// thread, so view changes are posted with RunOnUiThread. _IsSelect true also resets the
        /// time labels and button states; TimeRegistration passes false to keep the labels it has
        /// just written.
        /// </summary>
        public void UIUpdate(bool _IsSelect)
        {
            // An empty user name means nothing is selected; the history and buttons are left as
            // they are.
            if (App.CurrentUser[0] == "") { return; }
            App.tableItemsHistory.Clear();
            long _rowid = 0;

            string _TimeIn = TextNotFix;
            string _TimeOut = TextNotFix;

            string CurrentFileBD = String.Format("Data Source={0};Version=3;", App._fileBD.Path);
            try
            {
                using (SqliteConnection conn = new SqliteConnection(CurrentFileBD))
                {
                    conn.Open();
                    using (SqliteCommand Command = conn.CreateCommand())
                    {
                        // DateRow is stored as yyyy-MM-dd HH:mm:ss text, which sorts in time
                        // order, so comparing it with today's 00:00:00 and 23:59:59 selects
                        // today's rows. The comparisons are strict, so rows stamped at exactly
                        // those two seconds fall outside.
                        Command.CommandText = "SELECT * FROM TimeSheet WHERE [UserName] = @UserName" + " AND [DateRow] > '" + string.Format("{0:yyyy-MM-dd}", DateTime.Now) + " 00:00:00" + "'" + " AND [DateRow] < '" + string.Format("{0:yyyy-MM-dd}", DateTime.Now) + " 23:59:59" + "'" + " ORDER BY [_id] ASC";
                        Command.Parameters.Add("@UserName", DbType.String).Value = App.CurrentUser[0];
                        Command.CommandType = CommandType.Text;
                        SqliteDataReader _reader = Command.ExecuteReader();

                        // With App.WorkPeriod "2" and no row today, the query is replaced by one
                        // for the user's latest row that is still open or ended today, so a shift
                        // that began on an earlier day is still shown and can be closed.
                        if (!_reader.HasRows && App.WorkPeriod == "2")
                        {
                            // Today's bounds are built like the stamps TimeRegistration stores:
                            // local midnight converted to UTC, counted in seconds since
                            // 1970-01-01, plus 78319. At UTC+3, local midnight is 21:00 UTC of the
                            // previous day, and that instant's seconds gain 78319.
                            System.DateTime currentDateTime = System.DateTime.Now;
                            currentDateTime = currentDateTime.Date;
                            currentDateTime = currentDateTime.ToUniversalTime();
                            var origin = new DateTime(1970, 1, 1);
                            TimeSpan diff = currentDateTime.Subtract(origin);
                            long _startdate = ((int)diff.TotalSeconds) + 78319;

                            currentDateTime = System.DateTime.Now;
                            currentDateTime = currentDateTime.Date;
                            currentDateTime = currentDateTime.AddDays(1);
                            // Midnight of tomorrow minus one tick gives the last instant of today
                            // for the upper bound.
                            currentDateTime = currentDateTime.AddTicks(-1);
                            currentDateTime = currentDateTime.ToUniversalTime();
                            diff = currentDateTime.Subtract(origin);
                            long _enddate = ((int)diff.TotalSeconds) + 78319;

                            // The first reader is closed before the command is reused for the
                            // second query.
                            _reader.Close();
                            Command.CommandText = "SELECT * FROM TimeSheet WHERE [UserName] = @UserName" + " AND ([WorkEnd] IS NULL OR ([WorkEnd] > '" + _startdate.ToString() + "' AND [WorkEnd] < '" + _enddate.ToString() + "')) ORDER BY [_id] DESC LIMIT 1";
                            Command.CommandType = CommandType.Text;
                            _reader = Command.ExecuteReader();
                        }
                        // Each row can add a start item and an end item; the two times are reset
                        // for every row, so after the loop they describe only the last row read.
                        while (_reader.Read())
                        {
                            _TimeIn = TextNotFix;
                            _TimeOut = TextNotFix;
                            _rowid = (long)_reader["_id"];
                            if (_reader["WorkStart"] != DBNull.Value)
                            {
                                TableItemHistory _item = new TableItemHistory();
                                _item.In = true;
                                // Stored stamps carry the 78319 offset; subtracting it and
                                // multiplying by 1000 gives the milliseconds Java.Util.Date
                                // expects, so a stamp of 1000078319 becomes 1000000000000 ms.
                                _TimeIn = _df.Format(new Java.Util.Date(((long)_reader["WorkStart"] - 78319) * 1000));
                                _item.Time = _TimeIn;
                                _item.Type = GetString(Resource.String.Timehistoryin);
                                // Value4 holds the name chosen in the WhoTake dialog when the
                                // start was saved; a non-empty value switches the label to the
                                // who-take text followed by that name.
                                if (_reader["Value4"] != DBNull.Value && (string)_reader["Value4"] != "") { _item.Type = GetString(Resource.String.Timehistoryin_whotake) + " " + (string)_reader["Value4"]; }
                                _item._RowId = _rowid;
                                _item.CheckTime = _dfFull.Format(new Java.Util.Date(((long)_reader["WorkStart"] - 78319) * 1000));
                                // ExactTimeStart is 1 when TimeRegistration took the time from a
                                // network time server and 0 when it used the device clock.
                                if (_reader["ExactTimeStart"].ToString() == "1")
                                {
                                    _item.TimeTV = true;
                                }
                                else
                                {
                                    _item.TimeTV = false;
                                }
                                try
                                {
                                    _item.Photo = null;
                                    byte[] _dataBytes = null;
                                    // With App.DontShowPhoto off, the start photo is decoded; a
                                    // NULL column fails the byte[] cast and the catch leaves Photo
                                    // null.
                                    if (!App.DontShowPhoto) { _dataBytes = (byte[])_reader["PhotoStart"]; _item.Photo = Android.Graphics.BitmapFactory.DecodeByteArray(_dataBytes, 0, _dataBytes.Length); }
                                    _dataBytes = null;
                                }
                                catch (Exception) { }

                                App.tableItemsHistory.Add(_item);
                            }
                            if (_reader["WorkEnd"] != DBNull.Value)
                            {
                                TableItemHistory _item = new TableItemHistory();
                                _item.In = false;
                                _TimeOut = _df.Format(new Java.Util.Date(((long)_reader["WorkEnd"] - 78319) * 1000));
                                _item.Time = _TimeOut;
                                _item.Type = GetString(Resource.String.Timehistoryout);
                                // Value5 carries the who-take name for the end, as Value4 does for
                                // the start.
                                if (_reader["Value5"] != DBNull.Value && (string)_reader["Value5"] != "") { _item.Type = GetString(Resource.String.Timehistoryout_whotake) + " " + (string)_reader["Value5"]; }
                                _item._RowId = _rowid;
                                _item.CheckTime = _dfFull.Format(new Java.Util.Date(((long)_reader["WorkEnd"] - 78319) * 1000));
                                if (_reader["ExactTimeEnd"].ToString() == "1")
                                {
                                    _item.TimeTV = true;
                                }
                                else
                                {
                                    _item.TimeTV = false;
                                }
                                try
                                {
                                    _item.Photo = null;
                                    byte[] _dataBytes = null;
                                    if (!App.DontShowPhoto) { _dataBytes = (byte[])_reader["PhotoEnd"]; _item.Photo = Android.Graphics.BitmapFactory.DecodeByteArray(_dataBytes, 0, _dataBytes.Length); }
                                    _dataBytes = null;
                                }
                                catch (Exception) { }
                                App.tableItemsHistory.Add(_item);
                            }
                        }

                        conn.Close();
                    }
                }

            }
            catch (Exception ex)
            {
                try { StaticVoids.SaveLog("Error UIUpdate (" + App.CurrentUser + "): " + ex.Message.Trim().Replace("\r\n", " ")); }
                catch { }
                App.MainActivity.RunOnUiThread(() =>
                {
                    Toast.MakeText(App.MainActivity, ex.ToString(), ToastLength.Long).Show();
                });
            }

            // IN is enabled when the last row has no start or has both a start and an end; OUT
            // only when it has a start but no end. Example: a start at 08:00 with no end gives
            // OUT; a start at 08:00 and an end at 17:00 give IN. If the query failed, both times
            // keep the marker and IN is chosen.
            if (_TimeIn == TextNotFix || (_TimeIn != TextNotFix && _TimeOut != TextNotFix))
            {
                ButtonInEnable = true;
                ButtonOutEnable = false;
            }
            else
            {
                ButtonInEnable = false;
                ButtonOutEnable = true;
            }

            App.MainActivity.RunOnUiThread(() =>
            {
                HistoryAdapter.updateHistoryList(App.tableItemsHistory);
                if (App.tableItemsHistory.Count() > 0) { listViewHistory.SetSelection(App.tableItemsHistory.Count() - 1); }
                // When _IsSelect is set, the labels are cleared and the buttons follow the same
                // rule as above; for an open shift the IN label shows its start time.
                if (_IsSelect) { TextViewTime_IN.Text = ""; TextViewTime_OUT.Text = ""; if (_TimeIn == TextNotFix || (_TimeIn != TextNotFix && _TimeOut != TextNotFix)) { Button_OUT.Enabled = false; Button_IN.Enabled = true; } else { Button_OUT.Enabled = true; Button_IN.Enabled = false; TextViewTime_IN.Text = _TimeIn; } }
                listViewWorkers.Enabled = true;
                EditTextSearchUser.Enabled = true;
                ButtonSearch.Enabled = true;
                // With manual registration off, both buttons and the search button stay disabled
                // whatever the rule gave.
                if (!App.ManualEnable) { Button_OUT.Enabled = false; Button_IN.Enabled = false; ButtonSearch.Enabled = false; }

                // Users with a non-empty column 2 get the who-take button captions.
                if (App.CurrentUser[2] != "")
                {
                    Button_OUT.Text = GetString(Resource.String.Timehistoryout_whotake);
                    Button_IN.Text = GetString(Resource.String.Timehistoryin_whotake);
                }
                else
                {
                    Button_OUT.Text = GetString(Resource.String.Timehistoryout);
                    Button_IN.Text = GetString(Resource.String.Timehistoryin);
                }
            });
        }

        /// <summary>
        /// Fills each user's column 3 with today's earliest start and column 4 with the latest end,
        /// both as stored stamps, by walking today's rows in name and time order; an open shift
        /// clears column 4. Example for one user: a row 100/200 sets columns 3 and 4 to 100 and
        /// 200; a later row 300 with no end leaves column 3 at 100, and because 100 &gt; 0 column 4
        /// becomes empty.
        /// </summary>
        public void TimesToList()
        {
            string CurrentFileBD = String.Format("Data Source={0};Version=3;", App._fileBD.Path);
            using (SqliteConnection conn = new SqliteConnection(CurrentFileBD))
            {
                conn.Open();
                using (SqliteCommand Command = conn.CreateCommand())
                {
                    Command.CommandText = "SELECT [UserName],[WorkStart],[WorkEnd] FROM TimeSheet WHERE [DateRow] > @Start AND [DateRow] < @End ORDER BY [UserName] ASC, [DateRow] ASC";
                    Command.Parameters.Add("@Start", DbType.DateTime).Value = string.Format("{0:yyyy-MM-dd}", DateTime.Now) + " 00:00:00";
                    Command.Parameters.Add("@End", DbType.DateTime).Value = string.Format("{0:yyyy-MM-dd}", DateTime.Now) + " 23:59:59";
                    Command.CommandType = CommandType.Text;
                    SqliteDataReader _dr = Command.ExecuteReader();
                    while (_dr.Read())
                    {
                        string[] _item = App.tableItemsUsers.Find(row => row[0] == (string)_dr["UserName"]);
                        if (_item != null)
                        {
                            long _timestart = 0;
                            long _timeend = 0;
                            long _sqlstart = 0;
                            // long.TryParse overwrites its out value even when parsing fails, so a
                            // NULL WorkEnd (empty text) yields 0 here, not the 999999999999 set on
                            // this line.
                            long _sqlend = 999999999999;

                            long.TryParse(_item[3], out _timestart);
                            long.TryParse(_item[4], out _timeend);
                            // An empty column 3 is treated as 999999999999 so that the first real
                            // start compares smaller and gets stored.
                            if (_timestart == 0) { _timestart = 999999999999; }

                            long.TryParse(_dr["WorkStart"].ToString(), out _sqlstart);
                            long.TryParse(_dr["WorkEnd"].ToString(), out _sqlend);

                            // Keeps the earliest start and the latest end; a zero start, or an end
                            // parsed from a NULL column, is skipped.
                            if (_sqlstart < _timestart && _sqlstart != 0) { _item[3] = _sqlstart.ToString(); }
                            if (_sqlend > _timeend && _sqlend != 999999999999) { _item[4] = _sqlend.ToString(); }
                            // For a row with no end, _sqlend is 0, so any known start exceeds it
                            // and the end column is cleared.
                            if (_timestart > _sqlend && _timestart != 999999999999) { _item[4] = ""; }
                        }
                    }
                    _dr.Close();
                }

                conn.Close();
                // The users adapter is refreshed once, after all rows have been applied.
                UsersAdapter.NotifyDataSetChanged();
            }
        }

        /// <summary>
        /// Applies one new stamp to App.CurrentUser's columns 3 and 4 with the same rules as
        /// TimesToList, so the users list updates without another query. A start sets column 3 if
        /// it is the day's first and clears column 4 when an earlier start exists; an end replaces
        /// column 4 when it is later. Example: with start 100 and end 200 stored, a new start 300
        /// keeps column 3 at 100 and clears column 4.
        /// </summary>
        void SetStartEndTime(long CurrentTimeNowUnix)
        {
            try
            {
                long _timestart = 0;
                long _timeend = 0;
                long _sqlstart = 0;
                long _sqlend = 0;

                long.TryParse(App.CurrentUser[3], out _timestart);
                long.TryParse(App.CurrentUser[4], out _timeend);
                if (_timestart == 0) { _timestart = 999999999999; }

                if (App.ThisStart) { _sqlstart = CurrentTimeNowUnix; } else { _sqlend = CurrentTimeNowUnix; }

                if (_sqlstart < _timestart && _sqlstart != 0) { App.CurrentUser[3] = _sqlstart.ToString(); }
                if (_sqlend > _timeend && _sqlend != 999999999999) { App.CurrentUser[4] = _sqlend.ToString(); }
                if (_timestart > _sqlend && _timestart != 999999999999) { App.CurrentUser[4] = ""; }

                App.MainActivity.RunOnUiThread(() =>
                {
                    UsersAdapter.NotifyDataSetChanged();
                });
            }
            catch { }
        }

        /// <summary>
        /// Reloads the users from the Users table into App.tableItemsUsers as five strings: name,
        /// code (Value1), Value2, which decides the WhoTake path and is empty when NULL, and two
        /// empty slots that TimesToList and SetStartEndTime fill later. The list is cleared in
        /// place because UsersAdapter wraps it.
        /// </summary>
        public void FillListview()
        {
            App.tableItemsUsers.Clear();
            string CurrentFileBD = String.Format("Data Source={0};Version=3;", App._fileBD.Path);
            using (SqliteConnection conn = new SqliteConnection(CurrentFileBD))
            {
                conn.Open();
                using (SqliteCommand Command = conn.CreateCommand())
                {
                    Command.CommandText = "SELECT * FROM Users";
                    Command.CommandType = CommandType.Text;
                    SqliteDataReader _reader = Command.ExecuteReader();
                    while (_reader.Read())
                    {
                        App.tableItemsUsers.Add(new string[] { (string)_reader["UserName"], (string)_reader["Value1"], _reader["Value2"] == DBNull.Value ? "" : (string)_reader["Value2"], "", "" });
                    }
                    _reader.Close();
                }

                conn.Close();


                // Users with a non-empty column 2 sort first (descending, culture-aware string
                // comparison), then by name ascending; entries whose column 2 is "1" come before
                // those with an empty one, and within each group A precedes B.
                App.tableItemsUsers.Sort(
                    delegate (string[] a, string[] b)
                    {
                        int result = b[2].CompareTo(a[2]);
                        if (result != 0)
                        {
                            return result;
                        }
                        else
                        {
                            return a[0].CompareTo(b[0]);
                        }
                    }
                );

                UsersAdapter.NotifyDataSetChanged();
            }
        }

        /// <summary>
        /// Offers the users whose column 2 is empty as the person taking the registration. A pick
        /// stores that name in App.WhoTake; the positive button reruns AutoRegistration for the
        /// current user, which then skips this dialog and saves with the name in Value4 or Value5,
        /// while the negative button clears the name. Both buttons re-enable the controls that the
        /// registration paths disabled.
        /// </summary>
        void WhoTake()
        {
            App.WhoTake = "";
            List<string> _currentUsers = new List<string>();
            foreach (string[] item in App.tableItemsUsers)
            {
                if (item[2] == "")
                {
                    _currentUsers.Add(item[0]);
                }
            }
            string[] TempUsersArray = _currentUsers.ToArray();

            // The dialog is built on the UI thread because this method is also reached from the
            // scanner thread.
            App.MainActivity.RunOnUiThread(() =>
            {
                Android.Support.V7.App.AlertDialog alert = new Android.Support.V7.App.AlertDialog.Builder(App.MainActivity).
                    SetTitle(GetString(Resource.String.whotakeit) + " «" + App.CurrentUser[0] + "»?").
                    SetPositiveButton(Resource.String.cancellocation, (sender, args) =>
                    {
                        AutoRegistration(App.CurrentUser[0]);
                        listViewWorkers.Enabled = true;
                        EditTextSearchUser.Enabled = true;
                        ButtonSearch.Enabled = true;
                        EditTextSearchUser.RequestFocus();
                    }).
                    SetNegativeButton(Resource.String.no, (sender, args) =>
                    {
                        App.WhoTake = "";
                        listViewWorkers.Enabled = true;
                        EditTextSearchUser.Enabled = true;
                        ButtonSearch.Enabled = true;
                        EditTextSearchUser.RequestFocus();
                    }).
                    SetSingleChoiceItems(TempUsersArray, -1, (sender1, args) =>
                    {
                        App.WhoTake = TempUsersArray[args.Which];
                    }).
                    Show();

                alert.CancelEvent += (sender, e) =>
                {
                    EditTextSearchUser.RequestFocus();
                };

                EditTextSearchUser.RequestFocus();
                // App.WhoTake is cleared again after Show, so only a pick made in this dialog is
                // used.
                App.WhoTake = "";
            });
        }

        /// <summary>
        /// Handler for the IN button, the mirror of SaveWorkEnd with App.ThisStart set to true: GPS
        /// gate first, then the controls are locked, then WhoTake, the photo wait or a direct save.
        /// </summary>
        void SaveWorkStart(object sender, EventArgs e)
        {
            GetLocation(10);

            if (App.DenyRegisterWithoutGPS)
            {
                if (App.Latitude == 0 || App.Longitude == 0)
                {
                    Toast.MakeText(App.MainActivity, "Ошибка получения GPS координат, попробуйте снова", ToastLength.Long).Show();
                    if (App.SoundEnable) { StaticVoids.PlaySoundAsync("error.mp3"); }
                    return;
                }
            }

            listViewWorkers.Enabled = false;
            Button_IN.Enabled = false;
            Button_OUT.Enabled = false;
            EditTextSearchUser.Enabled = false;
            ButtonSearch.Enabled = false;

            App.ThisStart = true;

            if (App.CurrentUser[2] != "")
            {
                WhoTake();
                return;
            }

            if (App.GetPhoto)
            {
                if (App.scanFragment is object) { App.scanFragment.GetCurrentImage(); }
                UnicID = Guid.NewGuid().ToString();
                tmr = new System.Timers.Timer(5000);
                var _oldUnicID = UnicID;
                tmr.Elapsed += new ElapsedEventHandler((object a, ElapsedEventArgs args) => { tmr_Elapsed(a, _oldUnicID); });
                tmr.Start();
            }
            else
            {
                TimeRegistration(null, "nofoto");
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread when a photo wait expires. If _UnicID still matches, no
        /// frame arrived: with App.DenyRegisterWithoutPhoto the scanner is rebuilt, a toast is
        /// shown and the controls and buttons are restored; otherwise the record is saved without a
        /// photo. The timer is stopped and disposed in both cases; a System.Timers.Timer repeats by
        /// default, so Stop is what keeps it from firing again.
        /// </summary>
        private void tmr_Elapsed(object sender, String _UnicID)
        {
            if (_UnicID == UnicID)
            {
                App.MainActivity.RunOnUiThread(() =>
                {
                    if (App.DenyRegisterWithoutPhoto) { ReInitCamScan(); Toast.MakeText(App.MainActivity, "Ошибка получения снимка, попробуйте снова", ToastLength.Long).Show(); listViewWorkers.Enabled = true; EditTextSearchUser.Enabled = true; ButtonSearch.Enabled = true; UIUpdate(true); return; }

                    Toast.MakeText(App.MainActivity, "Ошибка получения снимка!", ToastLength.Long).Show();
                    TimeRegistration(null, "nofoto");
                });
            }

            ((System.Timers.Timer)sender).Stop();
            ((System.Timers.Timer)sender).Dispose();
        }

        /// <summary>
        /// Starts a background location fix and returns at once; results land in App.Latitude,
        /// App.Longitude and App.Timestamp. It does nothing when GPS is off, permission is missing
        /// or a fix thread is still alive, so at most one fix runs at a time. A timeout or failure
        /// is swallowed and leaves the previous coordinates.
        /// </summary>
        public void GetLocation(int _timeout)
        {
            if (!App.GPSEnable) { return; }
         
            // The permission check blocks the calling thread on .Result until the check completes.
            if (!StaticVoids.HavePermission(Plugin.Permissions.Abstractions.Permission.Location).Result) { return; }

            if (App._ThreadStartGetLocation is object && App._ThreadStartGetLocation.IsAlive) { return; }

            App._ThreadStartGetLocation = new Thread(() =>
            {
                try
                {
                    var locator = Plugin.Geolocator.CrossGeolocator.Current;
                    locator.DesiredAccuracy = 50;
                    
                    // Waiting on .Result blocks only this worker thread; _timeout is in seconds,
                    // 10 for a registration and 20 on resume.
                    var position = locator.GetPositionAsync(timeout: TimeSpan.FromSeconds(_timeout), includeHeading: true).Result;

                    App.Timestamp = position.Timestamp;
                    App.Latitude = position.Latitude;
                    App.Longitude = position.Longitude;
                }
                catch { }
            });
            App._ThreadStartGetLocation.Start();
        }

        /// <summary>
        /// Hides the main layout behind a progress dialog, configures the camera area and creates
        /// the scanner fragment when the camera or photos are enabled. After 1000 ms a posted
        /// action sizes the preview to its width times App.CamScale, shrinks the IN/OUT buttons to
        /// 70 dp if they are taller, reveals the layout and attaches the scanner; scanning starts
        /// there only when no permission request is pending.
        /// </summary>
        public void InitCamScan(bool needsPermissionRequest)
        {
            MainLinerlayoutMain.Visibility = ViewStates.Invisible;

            Android.App.ProgressDialog dialog = ProgressDialog.Show(App.MainActivity, "", "Запуск регистратора...");
            dialog.SetProgressStyle(Android.App.ProgressDialogStyle.Spinner);
            dialog.SetCancelable(true);
            dialog.SetCanceledOnTouchOutside(false);
            dialog.SetOnCancelListener(new ProgressDialogCancel(App.MainActivity, App.MainActivity));
            dialog.SetOnShowListener(new ProgressDialogShow(App.MainActivity, App.MainActivity, dialog));

            // Cancelling only closes the dialog and reveals the layout; the delayed setup still
            // runs.
            dialog.CancelEvent += (sender, e) =>
            {
                App.MainActivity.RunOnUiThread(() =>
                {
                    dialog.Dismiss();
                });
                App.MainActivity.RunOnUiThread(() =>
                {
                    MainLinerlayoutMain.Visibility = ViewStates.Visible;
                });
            };

            // The single | evaluates both flags; the result is the same as with ||.
            if (App.CameraEnable | App.GetPhoto)
            {
                // With DontShowCamera the scanner fragment is still created, but its preview is
                // hidden and the frame shows the app icon.
                if (App.DontShowCamera)
                {
                    MainLinerlayoutFrame.SetBackgroundColor(Resources.GetColor(Resource.Color.backgroundColor));
                    MainLinerlayoutFrame.SetBackgroundDrawable(Resources.GetDrawable(Resource.Drawable.icon));
                    camera_preview.Visibility = ViewStates.Invisible;
                }
                else
                {
                    camera_preview.Visibility = ViewStates.Visible;
                    MainLinerlayoutFrame.SetBackgroundColor(Resources.GetColor(Resource.Color.black));
                }

                App.scanFragment = new ZXingScannerFragment() { UseCustomOverlayView = true };
                App.scanFragment.CustomOverlayView = Android.Views.LayoutInflater.FromContext(this.Activity).Inflate(Resource.Layout.overlay, null);
            }
            else
            {
                MainLinerlayoutFrame.SetBackgroundColor(Resources.GetColor(Resource.Color.backgroundColor));
                MainLinerlayoutFrame.SetBackgroundDrawable(Resources.GetDrawable(Resource.Drawable.icon));

                // With neither camera nor photos, an existing scanner is stopped.
                if (App.scanFragment is object) { App.scanFragment.StopScanning(); }
                camera_preview.Visibility = ViewStates.Invisible;
            }

            Handler handler = new Handler();
            Action runnable = new Action(() =>
            {
                try
                {
                    try
                    {
                        int _width = camera_preview.Width;
                        // px1 is one dp in pixels; at density 2.0 it is 2, so the 15 dp margins
                        // become 30 px and the 70 dp cap becomes 140 px.
                        int px1 = (int)TypedValue.ApplyDimension(ComplexUnitType.Dip, 1, Context.Resources.DisplayMetrics);
                        // Example: a 1080 px wide preview with CamScale 0.75 gets 810 px of
                        // height.
                        int _previewHeight = Convert.ToInt32(_width * App.CamScale);

                        LinearLayout.LayoutParams _params = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, _previewHeight);
                        camera_preview.LayoutParameters = _params;

                        int _height = (int)TypedValue.ApplyDimension(ComplexUnitType.Dip, 70, Context.Resources.DisplayMetrics);
                        
                        if (Button_IN.Height > _height)
                        {
                            _params = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, _height);
                            _params.SetMargins(15 * px1, 0, 15 * px1, 0);
                            Button_IN.LayoutParameters = _params;
                            Button_OUT.LayoutParameters = _params;
                            _params = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
                            MainLinerlayoutButton.LayoutParameters = _params;
                        }
                        EditTextSearchUser.RequestFocus();
                    }
                    catch { }

                    App.MainActivity.RunOnUiThread(() => 
                    {
                        dialog.Dismiss();
                    });
                    App.MainActivity.RunOnUiThread(() =>
                    {
                        MainLinerlayoutMain.Visibility = ViewStates.Visible;
                    });

                    if (App.CameraEnable | App.GetPhoto)
                    {
                        var trans = ChildFragmentManager;
                        trans.BeginTransaction().Replace(Resource.Id.camera_preview, App.scanFragment).Commit();
                        // ExecutePendingTransactions attaches the scanner fragment now, before
                        // scan() calls StartScanning on it.
                        trans.ExecutePendingTransactions();

                        // While permissions are still being requested, scanning is not started
                        // here.
                        if (!needsPermissionRequest) { scan(); }
                    }
                }
                catch (Exception) { }
            });

            handler.PostDelayed(runnable, 1000);
        }

        /// <summary>
        /// Replaces the scanner fragment with a fresh one and starts scanning; tmr_Elapsed uses it
        /// after a failed photo. Pending transactions run before scan() so the new fragment is
        /// attached first.
        /// </summary>
        public void ReInitCamScan()
        {
            if (App.scanFragment is object) { App.scanFragment.Dispose(); App.scanFragment = null; }
            App.scanFragment = new ZXingScannerFragment() { UseCustomOverlayView = true };
            App.scanFragment.CustomOverlayView = Android.Views.LayoutInflater.FromContext(this.Activity).Inflate(Resource.Layout.overlay, null);
            ChildFragmentManager.BeginTransaction().Replace(Resource.Id.camera_preview, App.scanFragment).Commit();
            ChildFragmentManager.ExecutePendingTransactions();
            scan();
        }

        /// <summary>
        /// Unless it is returning from an NFC read, resuming resets the screen: parameters are
        /// reloaded, history and selection cleared, the search area shown only for scanner or
        /// manual input, the time format chosen for the work period, permissions requested, the
        /// email checker restarted and the camera set up again.
        /// </summary>
        public override void OnResume()
        {
            base.OnResume();

            App.CurrentFragmentNumber = 1;

            // Returning from an NFC read consumes App.isNFC and skips the reset, keeping the
            // current selection.
            if (App.isNFC) { App.isNFC = false; return; }

            StaticVoids.InitParams();

            StaticVoids.ClearHistory();

            ClearViews();

            try
            {
                if (App.ScannerEnable || App.ManualEnable) { linearLayoutSearch.Visibility = ViewStates.Visible; } else { linearLayoutSearch.Visibility = ViewStates.Gone; }
            }
            catch { }

            // With App.WorkPeriod "2" a shift can span days, so history times include the date.
            if (App.WorkPeriod == "2")
            {
                _df = new SimpleDateFormat("dd.MM.yyyy HH:mm");
            }
            else
            {
                _df = new SimpleDateFormat("HH:mm");
            }
            _df.TimeZone = App.LocalTimeZone;


            bool needsPermissionRequest = PermissionsHandler.NeedsPermissionRequest(App.MainActivity);
            if (needsPermissionRequest)
            {
                PermissionsHandler.RequestPermissionsAsync(App.MainActivity);
            }

            //Email server check

            if (App.EmailEnable)
            {
                // A previous email checker thread is aborted before a new one starts.
                if (App._ThreadStartEmailServer is object) { App._ThreadStartEmailServer.Abort(); }
                App._ThreadStartEmailServer = new Thread(() =>
                {
                    EmailChecker.StartEmailChecker();
                });
                App._ThreadStartEmailServer.Start();
            }

            // The manual buttons stay disabled when manual registration is off.
            if (!App.ManualEnable) { Button_OUT.Enabled = false; Button_IN.Enabled = false; ButtonSearch.Enabled = false; }

            InitCamScan(needsPermissionRequest);         

            // Coordinates are reset so a fix from before the pause cannot pass the GPS gate; the
            // 20-second timeout gives the first fix more time than the 10 seconds used at
            // registration.
            App.Longitude = 0;
            App.Latitude = 0;
            GetLocation(20);

        }

        /// <summary>
        /// Starts continuous scanning for QR, EAN-13 and all 1D formats, using the front camera
        /// unless App.UseBackCamera is set. GetPhotoWithResult makes each result carry the frame
        /// that TimeRegistration compresses into the photo, and 3000 ms separate continuous scans.
        /// </summary>
        private void scan()
        {
            MobileBarcodeScanningOptions options = new MobileBarcodeScanningOptions
            {
                PossibleFormats = new List<ZXing.BarcodeFormat> { ZXing.BarcodeFormat.QR_CODE, ZXing.BarcodeFormat.EAN_13, ZXing.BarcodeFormat.All_1D },

                UseFrontCameraIfAvailable = !App.UseBackCamera,
                UseHighResolution = true,
                GetPhotoWithResult = true,
                DelayBetweenContinuousScans = 3000
            };
            App.scanFragment.StartScanning(result =>
            { 
                // Each callback issues a new UnicID, which makes any pending photo timer find a
                // mismatch and skip its fallback.
                UnicID = Guid.NewGuid().ToString();
                TimeRegistration(result, UnicID);
            }, options);

        }

        /// <summary>
        /// Writes one registration. A null or empty result with any token other than "nofoto" means
        /// nothing was scanned, so the controls are re-enabled and it returns; a barcode must pass
        /// AutoRegistrationZxing; a "CurrentImage" result carries the photo for a registration
        /// already set up; null with "nofoto" saves without a photo. It then announces the user,
        /// takes network or device time, compresses the frame, inserts a start row or closes the
        /// user's latest row, refreshes the lists and starts an FTP upload when configured.
        /// </summary>
        private void TimeRegistration(ZXing.Result result, string _UnicID)
        {
            if (result is null || string.IsNullOrEmpty(result.Text))
            {
                if (_UnicID != "nofoto")
                {
                    listViewWorkers.Enabled = true; EditTextSearchUser.Enabled = true; ButtonSearch.Enabled = true; return;
                }
            }

            if (result is object && result.Text != "CurrentImage")
            {
                // Barcodes are ignored unless App.CameraEnable is on, even though the scanner may
                // run for photos only.
                if (!App.CameraEnable) { return; }
                string resultstr = result.Text.Trim();
                if (resultstr != "")
                {
                    if (!AutoRegistrationZxing(resultstr)) { return; }
                }
                else { return; }

                // Stamped only after a barcode registration has passed, for
                // AutoRegistrationZxing's 5-second repeat check.
                LastZxingRegistration = DateTime.Now;
            }

            string _FullName = "";
            string _LastName = "";
            string _FirstName = "";
            string _SecondName = "";
            try
            {
                _FullName = App.CurrentUser[0];
                _FirstName = "";
                _LastName = "";
                _SecondName = "";
                // Splits the name on spaces for the voice placeholders: three parts fill @Name1,
                // @Name2 and @Name3 in order, two parts fill the first two, one part the first;
                // any other count leaves them empty.
                string[] strArray = _FullName.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);

                if (strArray.Count() == 3)
                {
                    _FirstName = strArray[0].Trim();
                    _LastName = strArray[1].Trim();
                    _SecondName = strArray[2].Trim();
                }
                else if (strArray.Count() == 2)
                {
                    _FirstName = strArray[0].Trim();
                    _LastName = strArray[1].Trim();
                }
                else if (strArray.Count() == 1)
                {
                    _FirstName = strArray[0].Trim();
                }
            }
            catch { }

            if (App.ThisStart && App.SoundEnable && App.INVoice != "" && App.WhoTake == "")
            {
                // @Name is replaced last because it is a prefix of @Name1 to @Name3: with the
                // template "Hi @Name1" and the name "A B C" the result is "Hi A", whereas
                // replacing @Name first would give "Hi A B C1". Voice is skipped when a who-take
                // name is set.
                string SpeekText = App.INVoice.Replace("@Name1", _FirstName).Replace("@Name2", _LastName).Replace("@Name3", _SecondName).Replace("@Name", _FullName);
                StaticVoids.SpeakTextNow(SpeekText);
            }
            if (!App.ThisStart && App.SoundEnable && App.OUTVoice != "" && App.WhoTake == "")
            {
                string SpeekText = App.OUTVoice.Replace("@Name1", _FirstName).Replace("@Name2", _LastName).Replace("@Name3", _SecondName).Replace("@Name", _FullName);
                StaticVoids.SpeakTextNow(SpeekText);
            }

            // A new token here makes any photo timer still pending find a mismatch.
            UnicID = Guid.NewGuid().ToString();

            DateTime RequestTimeDefault = new DateTime(1900, 01, 01);
            DateTime RequestTime = GetNetTime();
            // GetNetTime returns 1900-01-01 on failure; then the device clock is used and
            // ExactTime is 0, otherwise ExactTime is 1.
            if (RequestTime == RequestTimeDefault)
            {
                App.ExactTime = 0; App.CurrentTimeNow = System.DateTime.Now;
            }
            else
            {
                App.ExactTime = 1; App.CurrentTimeNow = RequestTime;
            }
            // The stored stamp is whole seconds since 1970-01-01 UTC, cast to Int32, plus 78319: a
            // time 1000000000 seconds after that origin is stored as 1000078319. UIUpdate and the
            // labels subtract the same offset before display.
            App.CurrentTimeNowUnix = ((Int32)(App.CurrentTimeNow.ToUniversalTime().Subtract(new DateTime(1970, 1, 1))).TotalSeconds) + 78319;
            // If the stamp equals this specific value, it is recomputed from the device clock and
            // marked inexact.
            if (App.CurrentTimeNowUnix == -2147405329) { App.ExactTime = 0; App.CurrentTimeNow = System.DateTime.Now; App.CurrentTimeNowUnix = ((Int32)(App.CurrentTimeNow.ToUniversalTime().Subtract(new DateTime(1970, 1, 1))).TotalSeconds) + 78319; }

            byte[] _imageArray = null;

            if (_UnicID != "nofoto" && App.GetPhoto)
            {
                try
                {
                    // The target size is 320x240; PhotoSize "1" divides it by 1.25 to 256x192, "3"
                    // doubles it to 640x480, and other values keep 320x240.
                    int _fixheight = 240;
                    int _fixwidth = 320;

                    if (App.PhotoSize == "1")
                    {
                        _fixheight = (int)(_fixheight / 1.25);
                        _fixwidth = (int)(_fixwidth / 1.25);
                    }

                    if (App.PhotoSize == "3")
                    {
                        _fixheight = _fixheight * 2;
                        _fixwidth = _fixwidth * 2;
                    }

                    MemoryStream Stream = new MemoryStream();
                    // The YUV frame from the scan result is compressed whole to JPEG at quality 75
                    // before it is downscaled.
                    result.SourceYuv.CompressToJpeg(new Android.Graphics.Rect(0, 0, result.SourceWidth, result.SourceHeight), 75, Stream);
                    byte[] imageBytes = Stream.ToArray();

                    // The bounds-only flag is cleared before the single decode below, so the
                    // bitmap is fully decoded at the sample size.
                    Android.Graphics.BitmapFactory.Options _opt = new Android.Graphics.BitmapFactory.Options() { InJustDecodeBounds = true };

                    int reqHeight = result.SourceHeight;
                    int reqWidth = result.SourceWidth;

                    int _sample = 1;
                    if (reqHeight > _fixheight || reqWidth > _fixwidth)
                    {
                        // The sample size divides the frame's shorter side by the matching target
                        // side: a 1280x720 frame with a 240 target gives 720/240 = 3; a 720x1280
                        // frame with a 320 target gives 720/320 = 2 after integer division.
                        _sample = reqWidth > reqHeight ? reqHeight / _fixheight : reqWidth / _fixwidth;
                    }
                    _opt.InSampleSize = _sample;
                    _opt.InJustDecodeBounds = false;

                    Android.Graphics.Bitmap b = Android.Graphics.BitmapFactory.DecodeByteArray(imageBytes, 0, imageBytes.Length, _opt);

                    MemoryStream _stream = new MemoryStream();
                    // The downscaled bitmap is re-encoded at App.PicQ quality; on any failure
                    // _imageArray stays null and the row is saved without a photo.
                    b.Compress(Android.Graphics.Bitmap.CompressFormat.Jpeg, App.PicQ, _stream);
                    _imageArray = _stream.ToArray();
                }
                catch (Exception ex)
                {
                    try { StaticVoids.SaveLog("Error compress image (" + App.CurrentUser + "): " + ex.Message.Trim().Replace("\r\n", " ")); }
                    catch { }
                }
            }

            try
            {
                // Decimal commas from the current culture become dots so the two values can be
                // split on the comma: 12,5 and 34,25 give "12.5,34.25".
                string _gps = App.Latitude.ToString().Replace(",", ".") + "," + App.Longitude.ToString().Replace(",", ".");


                string _usercode = "";
                // The code stays empty when the user array has a single column.
                if (App.CurrentUser.Length > 1) { _usercode = App.CurrentUser[1]; }

                string CurrentFileBD = String.Format("Data Source={0};Version=3;", App._fileBD.Path);


                try
                {

                    if (App.ThisStart)
                    {
                        using (SqliteConnection conn = new SqliteConnection(CurrentFileBD))
                        {
                            conn.Open();
                            using (SqliteCommand Command = conn.CreateCommand())
                            {
                                // A start inserts a new row with DateRow as local yyyy-MM-dd
                                // HH:mm:ss text, the format UIUpdate and TimesToList filter on,
                                // with Sent '0', the code in Value1, GPS in Value2, the who-take
                                // name in Value4 and the photo in PhotoStart.
                                Command.CommandText = "INSERT INTO TimeSheet (DateRow, UserName, IP, Host, WorkStart, ExactTimeStart, Version, Sent, Value1, Value2, Value4, PhotoStart) VALUES (@DateRow, @UserName, @IP, @Host, @WorkStart, @ExactTimeStart,'1.0', '0', @CurrentUserCode, @CurrentGPS, @WhoTake, @photo)";
                                Command.Parameters.Add("@DateRow", DbType.String).Value = string.Format("{0:yyyy-MM-dd HH:mm:ss}", App.CurrentTimeNow);
                                Command.Parameters.Add("@UserName", DbType.String).Value = App.CurrentUser[0];
                                Command.Parameters.Add("@IP", DbType.String).Value = App.CurrentIP;
                                Command.Parameters.Add("@Host", DbType.String).Value = App.DeviceName;
                                Command.Parameters.Add("@WorkStart", DbType.Int64).Value = App.CurrentTimeNowUnix;
                                Command.Parameters.Add("@ExactTimeStart", DbType.Int64).Value = App.ExactTime;
                                Command.Parameters.Add("@CurrentUserCode", DbType.String).Value = _usercode;
                                Command.Parameters.Add("@CurrentGPS", DbType.String).Value = _gps;
                                Command.Parameters.Add("@WhoTake", DbType.String).Value = App.WhoTake;
                                Command.Parameters.Add("@photo", DbType.Binary).Value = _imageArray;
                                Command.ExecuteNonQuery();
                            }
                            conn.Close();

                            App.MainActivity.RunOnUiThread(() =>
                            {
                                // The label shows the new stamp with the offset removed, and OUT
                                // becomes available for this user.
                                TextViewTime_IN.Text = _df.Format(new Java.Util.Date((App.CurrentTimeNowUnix - 78319) * 1000));
                                Button_IN.Enabled = false;
                                Button_OUT.Enabled = true;
                                listViewWorkers.Enabled = true;
                                EditTextSearchUser.Enabled = true;
                                ButtonSearch.Enabled = true;
                            });
                        }
                    }
                    else
                    {
                        using (SqliteConnection conn = new SqliteConnection(CurrentFileBD))
                        {
                            conn.Open();
                            using (SqliteCommand Command = conn.CreateCommand())
                            {
                                // An end updates the user's row with the highest _id whatever its
                                // WorkEnd holds, writing the end GPS to Value3 and the who-take
                                // name to Value5, and sets Sent back to '0'.
                                Command.CommandText = "UPDATE TimeSheet SET WorkEnd = @WorkEnd, ExactTimeEnd = @ExactTimeEnd, Sent = '0', Value3 = @CurrentGPS, Value5 = @WhoTake, PhotoEnd = @photo WHERE _id = (SELECT MAX(_id) FROM TimeSheet WHERE [UserName] = @UserName)";
                                Command.Parameters.Add("@WorkEnd", DbType.Int64).Value = App.CurrentTimeNowUnix;
                                Command.Parameters.Add("@ExactTimeEnd", DbType.Int64).Value = App.ExactTime;
                                Command.Parameters.Add("@CurrentGPS", DbType.String).Value = _gps;
                                Command.Parameters.Add("@WhoTake", DbType.String).Value = App.WhoTake;
                                Command.Parameters.Add("@photo", DbType.Binary).Value = _imageArray;
                                Command.Parameters.Add("@UserName", DbType.String).Value = App.CurrentUser[0];
                                Command.ExecuteNonQuery();
                            }
                            conn.Close();

                                App.MainActivity.RunOnUiThread(() =>
                                {
                                    TextViewTime_OUT.Text = _df.Format(new Java.Util.Date((App.CurrentTimeNowUnix - 78319) * 1000));
                                    // After an end both buttons are disabled until the next
                                    // UIUpdate with _IsSelect set.
                                    Button_IN.Enabled = false;
                                    Button_OUT.Enabled = false;
                                    listViewWorkers.Enabled = true;
                                    EditTextSearchUser.Enabled = true;
                                    ButtonSearch.Enabled = true;
                                });
                        }
                    }

                    // && binds tighter than ||, so this beeps when the direction just saved has no
                    // voice template.
                    if (App.ThisStart && App.SoundEnable && App.INVoice == "" || !App.ThisStart && App.SoundEnable && App.OUTVoice == "")
                    {
                        StaticVoids.PlaySoundAsync("beep1.mp3");
                    }

                    // The who-take name is cleared after each save so the next registration is not
                    // attributed to it.
                    App.WhoTake = "";
                }
                catch (Exception ex)
                {
                    // On a database error the name is cleared as well, and the toast and error
                    // sound are posted to the UI thread together with re-enabling the controls.
                    App.WhoTake = "";
                    try { StaticVoids.SaveLog("Error save record (" + App.CurrentUser + "): " + ex.Message.Trim().Replace("\r\n", " ")); }
                    catch { }

                    App.MainActivity.RunOnUiThread(() =>
                    {
                        Toast.MakeText(App.MainActivity, ex.ToString(), ToastLength.Long).Show();
                        listViewWorkers.Enabled = true;
                        EditTextSearchUser.Enabled = true;
                        ButtonSearch.Enabled = true;
                        StaticVoids.PlaySoundAsync("error.mp3");
                    });
                }

                // These run even when saving failed: SetStartEndTime updates the users list from
                // the stamp, and UIUpdate(false) reloads the history without resetting the labels
                // just set.
                SetStartEndTime(App.CurrentTimeNowUnix);
                UIUpdate(false);

                // Each registration starts a new FTP upload thread when FTP is enabled and an
                // address is set.
                if (App.FTPEnable && App.FTPaddress != "")
                {
                    App._ThreadStartFTPServer = new Thread(() =>
                    {
                        FTPSender.FtpSend();
                    });
                    App._ThreadStartFTPServer.Start();
                }
            }
            catch { }
        }

        /// <summary>
        /// Asks two NTP servers in turn for the current time and returns it converted to local
        /// time; 1900-01-01 means both failed. Only the first address from DNS is tried, with
        /// 2-second timeouts for the first server and 1-second ones for the second; only the second
        /// failure is logged.
        /// </summary>
        public static DateTime GetNetTime()
        {
            DateTime _default = new DateTime(1900, 01, 01);
            DateTime TimeNow = new DateTime(1900, 01, 01);

            try //Get internet time from 1.pool.ntp.org
            {
                // A 48-byte request with only its first byte set; the reply is read back into the
                // same variable.
                byte[] ntpData = new byte[48]; ntpData[0] = 0x1B;

                using UdpClient udpClient = new UdpClient(); udpClient.Client.SendTimeout = 2000; udpClient.Client.ReceiveTimeout = 2000;

                IPHostEntry _hostEntry = Dns.GetHostEntry("1.pool.ntp.org");
                IPEndPoint _endPoint = new IPEndPoint(_hostEntry.AddressList[0], 123);

                udpClient.Connect(_endPoint);

                udpClient.Send(ntpData, ntpData.Length);

                ntpData = udpClient.Receive(ref _endPoint);

                ulong intPart = 0, fractPart = 0;
                int i = 0;

                // Bytes 40 to 43 of the NTP reply hold the whole seconds of the transmit
                // timestamp, big-endian; each pass shifts left one byte.
                while (i <= 3) { intPart = (256 * intPart) + ntpData[40 + i]; i++; }
                i = 4;
                // Bytes 44 to 47 hold the fraction of a second in units of 1/2^32, read big-endian
                // in the same way.
                while (i <= 7) { fractPart = (256 * fractPart) + ntpData[40 + i]; i++; }

                // Converts to milliseconds since 1900-01-01: a fraction of 0x40000000 adds
                // 0x40000000 * 1000 / 2^32 = 250 ms.
                ulong milliseconds = (intPart * 1000) + ((fractPart * 1000) / 0x100000000L);
                TimeSpan _timeSpan = TimeSpan.FromTicks((long)milliseconds * TimeSpan.TicksPerMillisecond);
                DateTime _dateTime = new DateTime(1900, 01, 01);
                // NTP counts from 1900-01-01 UTC, so adding the span gives a UTC time.
                _dateTime += _timeSpan;

                // The local offset for that instant turns the UTC time into local time, matching
                // the DateTime.Now fallback in TimeRegistration.
                TimeSpan _offsetAmount = System.TimeZone.CurrentTimeZone.GetUtcOffset(_dateTime);
                TimeNow = _dateTime + _offsetAmount;

            }
            catch (Exception) { TimeNow = _default; }
                        
            if (TimeNow != _default) { return TimeNow; }

            try //Get internet time from time.windows.com
            {
                // The second attempt repeats the same exchange with another server and shorter
                // timeouts.
                byte[] ntpData = new byte[48]; ntpData[0] = 0x1B;

                using UdpClient udpClient = new UdpClient(); udpClient.Client.SendTimeout = 1000; udpClient.Client.ReceiveTimeout = 1000;

                IPHostEntry _hostEntry = Dns.GetHostEntry("time.windows.com");
                IPEndPoint _endPoint = new IPEndPoint(_hostEntry.AddressList[0], 123);

                udpClient.Connect(_endPoint);

                udpClient.Send(ntpData, ntpData.Length);

                ntpData = udpClient.Receive(ref _endPoint);

                ulong intPart = 0, fractPart = 0;
                int i = 0;

                while (i <= 3) { intPart = (256 * intPart) + ntpData[40 + i]; i++; }
                i = 4;
                while (i <= 7) { fractPart = (256 * fractPart) + ntpData[40 + i]; i++; }

                ulong milliseconds = (intPart * 1000) + ((fractPart * 1000) / 0x100000000L);
                TimeSpan _timeSpan = TimeSpan.FromTicks((long)milliseconds * TimeSpan.TicksPerMillisecond);
                DateTime _dateTime = new DateTime(1900, 01, 01);
                _dateTime += _timeSpan;

                TimeSpan _offsetAmount = System.TimeZone.CurrentTimeZone.GetUtcOffset(_dateTime);
                TimeNow = _dateTime + _offsetAmount;

            }
            catch (Exception ex)
            {
                try { StaticVoids.SaveLog("Error get internet time (" + App.CurrentUser + "): " + ex.Message.Trim().Replace("\r\n", " ")); }
                catch { }
                TimeNow = _default;
            }
                        
            if (TimeNow != _default) { return TimeNow; }

            // Both attempts failed, so the 1900-01-01 marker goes back to the caller.
            return _default;
        }



    }
}
