/*
 * Hosts the app's main landscape screen. On creation it records the device ID and a time zone
 * cached once per day, then stops at a storage permission request or, if storage is already
 * allowed, builds the SQLite database and folders, starts location lookup, may start an HTTP
 * server thread, and shows the current fragment. Drawer choices and Back presses go through
 * ListItemClicked, which swaps fragments into content_frame and keeps App.CurrentFragmentNumber
 * matched to the checked menu item. While the screen is in front, NFC tag intents come here, and
 * OnNewIntent sends the tag ID as hex to the users editor or the main fragment. App.MainActivity
 * is set first because getSerialNumber and ListItemClicked read it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Java.IO;
using Java.Lang;
using Java.Util;
using System.Text;
using System.Timers;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics.Drawables;
using Android.Locations;
using Android.OS;
using Android.Preferences;
using Android.Support.Design.Widget;
using Android.Support.V4.App;
using Android.Support.V4.Content;
using Android.Support.V4.Widget;
using Android.Support.V7.App;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Widget;
using Android.Nfc;
using Android.Runtime;
using Plugin.Geolocator;
using Mono.Data.Sqlite;
using Plugin.CurrentActivity;
using Plugin.Geolocator.Abstractions;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Syncfusion.XlsIO;
using WorkTime.Fragments;
using Color = Android.Graphics.Color;
using Environment = Android.OS.Environment;
using File = Java.IO.File;
using WorkTime.Resources.layout;
using ZXing;
using AlertDialog = Android.Support.V7.App.AlertDialog;


namespace WorkTime
{
    /// <summary>
    /// The listed configuration changes are handled by the activity itself, so Android does not
    /// recreate it (and rerun OnCreate) when the keyboard or screen size changes. The screen is
    /// locked to landscape, and this is not the launcher entry.
    /// </summary>
    [Activity(Label = "@string/app_name", Theme = "@style/AppTheme.NoActionBar", MainLauncher = false, WindowSoftInputMode = SoftInput.StateAlwaysHidden, ScreenOrientation = ScreenOrientation.Landscape, ConfigurationChanges = Android.Content.PM.ConfigChanges.Keyboard | Android.Content.PM.ConfigChanges.KeyboardHidden | Android.Content.PM.ConfigChanges.Navigation | Android.Content.PM.ConfigChanges.Orientation |Android.Content.PM.ConfigChanges.ScreenSize  )]
    public class MainActivity : AppCompatActivity, NavigationView.IOnNavigationItemSelectedListener
    {
        /// <summary>
        /// Fetched again on every OnResume. It stays null on devices without NFC, and then
        /// foreground dispatch is skipped.
        /// </summary>
        private NfcAdapter _nfcAdapter;
        /// <summary>
        /// Passes the results to Plugin.Permissions so that permission requests made through that
        /// plugin can complete, then to the base activity.
        /// </summary>
        public override void OnRequestPermissionsResult(Int32 requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            PermissionsImplementation.Current.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        /// <summary>
        /// Asks for the permission group named by _type ("storage", "camera" or "location"). Any
        /// other value asks for nothing. The answer comes back through OnRequestPermissionsResult.
        /// </summary>
        public static void verifyPermissions(Activity activity, string _type)
        {
            if (_type == "storage")
            {
                if (ActivityCompat.ShouldShowRequestPermissionRationale(activity, Android.Manifest.Permission.ReadContacts) || ActivityCompat.ShouldShowRequestPermissionRationale(activity, Android.Manifest.Permission.WriteContacts))
                {
                    ActivityCompat.RequestPermissions(activity, App.PERMISSIONS_STORAGE, App.REQUEST_EXTERNAL_STORAGE);
                }
                else
                {
                    ActivityCompat.RequestPermissions(activity, App.PERMISSIONS_STORAGE, App.REQUEST_EXTERNAL_STORAGE);
                }
            }
            else if (_type == "camera")
            {
                ActivityCompat.RequestPermissions(activity, App.PERMISSIONS_CAMERA, App.REQUEST_CAMERA);
            }
            else if (_type == "location")
            {
                ActivityCompat.RequestPermissions(activity, App.PERMISSIONS_LOCATION, 1);
            }
        }

        /// <summary>
        /// Finds a device identifier. It calls the hidden android.os.SystemProperties.get through
        /// reflection and tries several keys in turn, moving to the next source whenever the
        /// current value is empty or "unknown". After the keys it falls back to Build.Serial and
        /// then ANDROID_ID. For example, if gsm.sn1 gives "" and ril.serialnumber gives "abc",
        /// every later check sees "abc" and keeps it. The result is never empty: the last resort is
        /// "unknown".
        /// </summary>
        public static string getSerialNumber()
        {
            Java.Lang.String serialnum = null;
            try
            {
                Class c = Class.ForName("android.os.SystemProperties");
                Java.Lang.Reflect.Method get = c.GetMethod("get", new Class[] { Class.FromType(typeof(Java.Lang.String)) });
                // SystemProperties.get is static, so the receiver passed to Invoke is ignored. An
                // unset key comes back as an empty string.
                serialnum = (Java.Lang.String)get.Invoke(c, "gsm.sn1");

                if (serialnum.Equals((Java.Lang.Object)"") || serialnum.Equals((Java.Lang.Object)"unknown"))
                    serialnum = (Java.Lang.String)get.Invoke(c, "ril.serialnumber");

                if (serialnum.Equals((Java.Lang.Object)"") || serialnum.Equals((Java.Lang.Object)"unknown"))
                    serialnum = (Java.Lang.String)get.Invoke(c, "ro.serialno");

                if (serialnum.Equals((Java.Lang.Object)"") || serialnum.Equals((Java.Lang.Object)"unknown"))
                    serialnum = (Java.Lang.String)get.Invoke(c, "sys.serialnumber");

                if (serialnum.Equals((Java.Lang.Object)"") || serialnum.Equals((Java.Lang.Object)"unknown"))
                    serialnum = new Java.Lang.String(Android.OS.Build.Serial);

                if (serialnum.Equals((Java.Lang.Object)"") || serialnum.Equals((Java.Lang.Object)"unknown"))
                    serialnum = new Java.Lang.String(Android.Provider.Settings.Secure.GetString(App.MainActivity.ContentResolver, Android.Provider.Settings.Secure.AndroidId));

            }
            catch (System.Exception)
            {
                // Any failure in the chain ends here, and the empty value then becomes "unknown"
                // below.
                serialnum = new Java.Lang.String("");
            }

            if (serialnum.Equals((Java.Lang.Object)"") || serialnum.Equals((Java.Lang.Object)"unknown"))
            {
                serialnum = new Java.Lang.String("unknown");
            }

            return serialnum.ToString();
        }

        /// <summary>
        /// Android requires RequestFeature to be called before SetContentView, so these steps must
        /// stay in this order.
        /// </summary>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            Window.RequestFeature(WindowFeatures.NoTitle);
            // Keeps the screen on, shows it over the lock screen and wakes the device when the
            // activity comes forward.
            Window.AddFlags(WindowManagerFlags.KeepScreenOn  | WindowManagerFlags.ShowWhenLocked | WindowManagerFlags.DismissKeyguard | WindowManagerFlags.TurnScreenOn);
            SetContentView(Resource.Layout.activity_nav);
            // Static code all over the app reaches the activity through this field, so it must be
            // set before getSerialNumber and ListItemClicked run.
            App.MainActivity = this;

            try
            {
                try
                {
                    App.DeviceID = getSerialNumber();
                }
                catch
                {
                    App.DeviceID = "unknown";
                }

                App.SerialOfDevice = Android.OS.Build.Serial;

                ISharedPreferences _sp = PreferenceManager.GetDefaultSharedPreferences(this);
                // CompareDate_value holds the day of the last time-zone capture as dd-MM-yyyy. The
                // "01-01-1990" default guarantees a mismatch on the very first run.
                string _comparedate = _sp.GetString("CompareDate_value", "");
                App.UCount = StaticVoids.issearchok(_sp.GetString("Identifier", ""));
                if (_comparedate == "") { _comparedate = "01-01-1990"; }

                string _dateNow = string.Format("{0:dd-MM-yyyy}", DateTime.Now);

                //локальный часовой пояс ======
                if (_comparedate != _dateNow)
                {
                    // Runs only on the first launch of a new calendar day. It stores today's date
                    // and the system default zone ID, so later launches on the same day reuse that
                    // zone even if the system zone changes meanwhile.
                    ISharedPreferencesEditor _editor = _sp.Edit();
                    _editor.PutString("CompareDate_value", string.Format("{0:dd-MM-yyyy}", DateTime.Now));
                    _editor.PutString("TimeZone_value", Java.Util.TimeZone.Default.ID);
                    _editor.Apply();
                }

                // Reads back a value that may have just been written. Apply updates the in-memory
                // preferences at once, so the new ID is already visible here.
                string _timezone = _sp.GetString("TimeZone_value", "");

                if (_timezone != "") { App.LocalTimeZone = Java.Util.TimeZone.GetTimeZone(_timezone); }
                else { App.LocalTimeZone = Java.Util.TimeZone.Default; }
            }
            catch 
            {
                // If reading the preferences or the zone fails, the system default zone is used.
                App.LocalTimeZone = Java.Util.TimeZone.Default; 
            }

            Window.AddFlags(WindowManagerFlags.Fullscreen);


            App.CurrentHost = Android.OS.Build.Device;
            // Runs on every creation, before the permission check.
            StaticVoids.InitParams();

            // If either storage permission is missing, this call only asks for it. The database,
            // navigation, location and fragment setup in the else branch are skipped during this
            // OnCreate.
            if ((ContextCompat.CheckSelfPermission(App.MainActivity, Android.Manifest.Permission.ReadExternalStorage) != Android.Content.PM.Permission.Granted)
                || (ContextCompat.CheckSelfPermission(App.MainActivity, Android.Manifest.Permission.WriteExternalStorage) != Android.Content.PM.Permission.Granted))
            {
                verifyPermissions(App.MainActivity, "storage");
            }
            else
            {
                //инициализация ZXing
                    ZXing.Mobile.MobileBarcodeScanner.Initialize(Application);

                // ListItemClicked uses App.fragManager, so it must be assigned before the first
                // fragment is shown below.
                App.fragManager = SupportFragmentManager;
                CreateFiles();

                StaticVoids.InitIp();
              

                App.navigationView = FindViewById<NavigationView>(Resource.Id.nav_view);
                App.navigationView.ItemIconTintList = null;

                // Drawer selections are handled by OnNavigationItemSelected in this activity.
                App.navigationView.SetNavigationItemSelectedListener(this);

                CrossCurrentActivity.Current.Init(this, savedInstanceState);


                var manager = (LocationManager)GetSystemService (Context.LocationService);

                // Only when both the GPS and the network providers are off does it open the
                // location settings screen. Setup carries on either way.
                if (!manager.IsProviderEnabled(LocationManager.GpsProvider) && !manager.IsProviderEnabled(LocationManager.NetworkProvider))
                {
                    Toast.MakeText(this, "Для определения координат необходимо включить GPS!", ToastLength.Long).Show();
                    var gpsOptionsIntent = new Intent(Android.Provider.Settings.ActionLocationSourceSettings);
                    StartActivity(gpsOptionsIntent);
                }

                // GetLocationMain is async void, so OnCreate does not wait for it. App.Latitude
                // and App.Longitude are filled in later.
                GetLocationMain();


                if (App.WebServerEnable)
                {
                    // The server runs on its own thread so the UI thread is not blocked. The
                    // thread is kept in App._ThreadStartWebServer.
                    App._ThreadStartWebServer = new System.Threading.Thread(() =>
                    {
                        HttpServer.StartServer();
                    });

                    App._ThreadStartWebServer.Start();
                }


                // Shows whichever screen App.CurrentFragmentNumber already points to, then checks
                // the first drawer item.
                ListItemClicked(App.CurrentFragmentNumber);
                App.navigationView.Menu.GetItem(0).SetChecked(true);

            }
        }

        protected override void OnResume()
        {
            base.OnResume();
            // Resets IsSendReport, which OnPause reads to decide whether to start the kiosk
            // routine.
            App.MainActivityVisible = true;
            App.IsSendReport = false;
            try
            {
                _nfcAdapter = NfcAdapter.GetDefaultAdapter(this);
                if (_nfcAdapter != null)
                {
                    // Each inner array lists technologies that must all be present. With three
                    // single-entry arrays, a tag with any one of them matches.
                    string[][] techList = new string[][]
                    {
                        new string[] {"android.nfc.tech.NdefFormatable"},
                        new string[] {"android.nfc.tech.NfcA"},
                        new string[] {"android.nfc.tech.Ndef"}
                    };
                    var filter = new IntentFilter[2];
                    filter[0] = new IntentFilter();
                    filter[0].AddAction(NfcAdapter.ActionTechDiscovered);
                    filter[0].AddCategory(Intent.CategoryDefault);
                    filter[1] = new IntentFilter();
                    filter[1].AddAction(NfcAdapter.ActionTagDiscovered);
                    filter[1].AddCategory(Intent.CategoryDefault);

                    // SingleTop sends the tag intent to this running instance through OnNewIntent
                    // instead of starting a new activity.
                    Intent intent = new Intent(this, GetType()).AddFlags(ActivityFlags.SingleTop);
                    PendingIntent pendingIntent = PendingIntent.GetActivity(this, 0, intent, 0);

                    // Gives this activity first claim on tag intents while it is in front. Errors,
                    // including missing NFC support, are silently ignored.
                    _nfcAdapter.EnableForegroundDispatch(this, pendingIntent, filter, techList);
                }
            }
            catch
            { }
        }

        /// <summary>
        /// In kiosk mode, leaving the screen for any reason except a report send that set
        /// IsSendReport starts Automatics.ExpandApp on a new thread. Any earlier such thread is
        /// aborted first.
        /// </summary>
        protected override void OnPause()
        {
            base.OnPause();
            App.MainActivityVisible = false;
            //перезапуск приложения
            if (App.KioskMode && !App.IsSendReport)
            {
                App.IsSendReport = false;
                if (App._ThreadAutomatics != null)
                {
                    App._ThreadAutomatics.Abort();
                }

                App._ThreadAutomatics = new System.Threading.Thread(() =>
                {
                    Automatics.ExpandApp();
                });

                App._ThreadAutomatics.Start();

            }
        }

        protected override void OnNewIntent(Intent intent)
        {
            // Set for every new intent, before it is known whether a tag is present.
            App.isNFC = true;

            try
            {
                Tag tag = intent.GetParcelableExtra(NfcAdapter.ExtraTag) as Tag;
                if (tag != null)
                {
                    // If App.NFCEnable is off, tag intents are ignored entirely.
                    if (!App.NFCEnable)
                    {
                        return;
                    }


                    // Turns the tag ID into lowercase hex with two digits per byte, so the bytes
                    // 0x04 and 0xA1 become "04a1".
                    byte[] tagFromIntent = intent.GetByteArrayExtra(NfcAdapter.ExtraId);
                    System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder(tagFromIntent.Length * 2);

                    foreach (byte b in tagFromIntent)
                    {
                        stringBuilder.AppendFormat("{0:x2}", b);
                    }

                    string _nfc = stringBuilder.ToString();

                    if (!string.IsNullOrEmpty(_nfc))
                    {
                            try
                            {
                                // On the users screen (2), it keeps the first ";" or ","-separated
                                // part of the user text and puts the tag ID after it. For example,
                                // "Name,123" becomes "Name;123", splits into "Name" and "123", and
                                // ends as "Name;04a1". Empty text ends as ";04a1".
                                if (App.CurrentFragmentNumber == 2)
                                {
                                    
                                    string rowtext = App.UsersEditTextUser.Text.Replace(",", ";").Trim();
                                    string[] row = rowtext.Split(new string[] { ";" }, StringSplitOptions.None);
                                    App.UsersEditTextUser.Text = row[0] + ";" + _nfc;

                                }
                                else if(App.CurrentFragmentNumber == 1 && App.NFCEnable)
                                {
                                    ((FragmentMain)App._FragmentMain).AutoRegistration(_nfc);
                                }
                            }
                            catch (System.Exception) { }

                    }
                }
            }
            catch
            { }
        }
        /// <summary>
        /// Gets one position fix and stores it in App. It returns early if GPS is off in the app's
        /// settings or location permission is not held. Calling .Result blocks until the permission
        /// check finishes. Any error is swallowed.
        /// </summary>
        private  async void GetLocationMain()
        {
            try
            {
                if (!App.GPSEnable)
                {
                    return;
                }


                if (!StaticVoids.HavePermission(global::Plugin.Permissions.Abstractions.Permission.Location).Result)
                {
                    return;
                }


                // The coordinates are zeroed before the request, so a failed or timed-out lookup
                // leaves 0,0 instead of an old position.
                App.Latitude = 0;
                App.Longitude = 0;

                var locator = Plugin.Geolocator.CrossGeolocator.Current;
                locator.DesiredAccuracy = 50;

                // Waits at most 30 seconds for a fix with the 50-metre accuracy set above, without
                // a cancellation token, and asks for heading data too.
                var position = await locator.GetPositionAsync(TimeSpan.FromSeconds(30), null, true);

                App.Timestamp = position.Timestamp;
                App.Latitude = position.Latitude;
                App.Longitude = position.Longitude;
            }
            catch (System.Exception)
            {
                           }
        }


        /// <summary>
        /// Returns false when the geolocator plugin is unsupported on the platform. Otherwise it
        /// returns the plugin's own availability check.
        /// </summary>
        public static bool IsLocationAvailable()
        {
            if (!CrossGeolocator.IsSupported)
                return false;

            return CrossGeolocator.Current.IsGeolocationAvailable;
        }

        /// <summary>
        /// Makes a WorkTime folder in the app's personal folder with the database inside it. It
        /// makes sure the Users and TimeSheet tables exist, fills a brand-new database with sample
        /// rows, and makes a WorkTime folder under the public Pictures directory. Failures are
        /// shown as a long toast with the full exception text.
        /// </summary>
        private void CreateFiles()
        {
            try
            {
                App._dir = new Java.IO.File(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "WorkTime");
                App._fileBD = new Java.IO.File(App._dir, App.DatabaseFileName);

                if (!App._dir.Exists())
                {
                    App._dir.Mkdirs();
                }
                if (App._dir.Exists())
                {
                    bool _isnew = false;

                    // Version=3 tells Mono.Data.Sqlite to open the file as a SQLite 3 database.
                    string _connectstr = string.Format("Data Source={0};Version=3;", App._fileBD.Path);
                    try
                    {
                        // _isnew is true only when the file did not exist before, so sample rows
                        // are added once and an existing database is never filled again.
                        if (!App._fileBD.Exists())
                        {
                            SqliteConnection.CreateFile(App._fileBD.Path);
                            _isnew = true;
                       }

                        using (SqliteConnection _cnn = new SqliteConnection(_connectstr))
                        {
                            _cnn.Open();

                            using (SqliteCommand _scom = _cnn.CreateCommand())
                            {
                                // CREATE TABLE IF NOT EXISTS leaves existing tables and their
                                // columns alone, so running this on every launch is harmless.
                                _scom.CommandText = "CREATE TABLE IF NOT EXISTS Users (`_id` INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT UNIQUE, `UserName` TEXT, `Value1` TEXT, `Value2` TEXT, `Value3` TEXT)";
                                _scom.CommandType = CommandType.Text;
                                _scom.ExecuteNonQuery();

                                _scom.CommandText = @"CREATE TABLE IF NOT EXISTS TimeSheet (
	                             `_id`	INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT UNIQUE,
	                             `DateRow`	TEXT NOT NULL,
	                             `UserName`	TEXT NOT NULL,
	                             `IP`	TEXT,
	                             `Host`	TEXT,
	                             `WorkStart`	INTEGER,
	                             `WorkEnd`	INTEGER,
	                             `Version`	TEXT,
	                             `Sent`	INTEGER,
	                             `PhotoStart`	BLOB,
	                             `PhotoEnd`	BLOB,
	                             `ExactTimeStart`	INTEGER,
	                             `ExactTimeEnd`	INTEGER,
                                `Value1`	TEXT,
                                `Value2`	TEXT,
                                `Value3`	TEXT,
                                `Value4`	TEXT,
                                `Value5`	TEXT,
                                `Value6`	TEXT,
                                `Value7`	TEXT                    
	                             )";
                                _scom.CommandType = CommandType.Text;
                                _scom.ExecuteNonQuery();

                                if (_isnew)
                                {
                                    // Replaces App.tableItemsUsers with five sample rows: three
                                    // people with an empty Value2, and two items whose Value2 is
                                    // the type_items string. In each row, element 0 goes to
                                    // UserName, 1 to Value1 and 2 to Value2.
                                    App.tableItemsUsers = new List<string[]>();
                                    App.tableItemsUsers.Add(new string[] { "Тестовый Сотрудник 1", "10001", "" });
                                    App.tableItemsUsers.Add(new string[] { "Тестовый Сотрудник 2", "10002", "" });
                                    App.tableItemsUsers.Add(new string[] { "Тестовый Сотрудник 3", "10003", "" });
                                    App.tableItemsUsers.Add(new string[] { "Тестовый Предмет 1", "20001", GetString(Resource.String.type_items) });
                                    App.tableItemsUsers.Add(new string[] { "Тестовый Предмет 2", "20002", GetString(Resource.String.type_items) });

                                    foreach (string[] item in App.tableItemsUsers)
                                    {
                                        _scom.CommandText = "INSERT INTO Users (UserName,Value1,Value2) VALUES (@UserName,@Value1,@Value2)";
                                        _scom.Parameters.Add("@UserName", DbType.String).Value = item[0];
                                        _scom.Parameters.Add("@Value1", DbType.String).Value = item[1];
                                        _scom.Parameters.Add("@Value2", DbType.String).Value = item[2];

                                        _scom.ExecuteNonQuery();
                                    }
                                }

                            }
                            _cnn.Close();
                        }                        

                    }
                    catch (System.Exception e)
                    {
                        Toast.MakeText(this, e.ToString(),
                           ToastLength.Long).Show();
                    }
                }

                // Runs even if the database step failed, because that step has its own catch.
                App._tempdir = new Java.IO.File(Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryPictures), "WorkTime");

                if (!App._tempdir.Exists())
                {
                    App._tempdir.Mkdirs();
                }

            }
            catch (System.Exception e)
            {
                Toast.MakeText(this, e.ToString(),
                    ToastLength.Long).Show();
            }
        }

        /// <summary>
        /// Maps a screen number to its fragment: 1 is the main screen, 2 the users list, 3 the
        /// settings and 4 the log. Each case sets the title, App.CurrentFragmentNumber and the
        /// checked drawer item. Menu positions do not follow the numbers: 3 checks item 3 and 4
        /// checks item 2. Because the method is static, it relies on App.MainActivity,
        /// App.navigationView and App.fragManager being set.
        /// </summary>
        public static void ListItemClicked(int position)
        {
            Android.Support.V4.App.Fragment fragment = null;

            switch (position)
            {
                case 1:
                    App.MainActivity.Title = "Главная";
                    App.CurrentFragmentNumber = 1;
                    App.MainActivity.InvalidateOptionsMenu();
                    fragment = FragmentMain.NewInstance();
                    App.navigationView.Menu.GetItem(0).SetChecked(true);
                    break;
                case 2:
                    App.MainActivity.Title = "Список сотрудников";
                    App.CurrentFragmentNumber = 2;
                    App.MainActivity.InvalidateOptionsMenu();
                    fragment = FragmentSettings.NewInstance();
                    App.navigationView.Menu.GetItem(1).SetChecked(true);
                    break;
                case 3:
                    // When a settings password is set, this case shows the dialog and returns. The
                    // switch to settings happens only inside the Positive click handler below.
                    if (App.PrefPassword != "")
                    {
                        //Пароль
                        EditText input = new EditText(App.MainActivity);
                        input.InputType= InputTypes.ClassText;
                        // Limits the entry to 50 characters.
                        input.SetFilters(new Android.Text.IInputFilter[] { new Android.Text.InputFilterLengthFilter(50) });
                        input.InputType = InputTypes.ClassText | InputTypes.TextVariationPassword;
                        input.Gravity = GravityFlags.Center;


                        Android.App.AlertDialog.Builder builder = new Android.App.AlertDialog.Builder(App.MainActivity).SetTitle(Resource.String.Password).SetView(input).SetPositiveButton(Resource.String.EnterText, (sender1, args) => { }).SetNegativeButton(Resource.String.cancel, (sender1, args) => { });
                        Android.App.AlertDialog _dialog = builder.Create();
                        _dialog.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible);

                        _dialog.Show();

                        // GetButton returns null before Show, so the handler is attached
                        // afterwards. It replaces the button's default listener, which keeps the
                        // dialog open after a wrong password. Both sides are trimmed, so " 1234 "
                        // matches "1234".
                        _dialog.GetButton((int)DialogButtonType.Positive).Click += (s, e) =>
                        {
                            if (input.Text.ToString().Trim() == App.PrefPassword.Trim())
                            {
                                App.MainActivity.Title = "Параметры";
                                App.CurrentFragmentNumber = 3;
                                App.MainActivity.InvalidateOptionsMenu();
                                fragment = new FragmentPrefMain();
                                App.navigationView.Menu.GetItem(3).SetChecked(true);
                                App.fragManager.BeginTransaction().Replace(Resource.Id.content_frame, fragment).AddToBackStack(null).Commit();
                                _dialog.Dismiss();

                            }
                            else
                            {
                                // A wrong password changes the dialog title to the error text and
                                // clears the field so the user can try again.
                                _dialog.SetTitle(Resource.String.WrongPass);
                                input.Text = "";
                            }
                        };
                        // Настройки приложения
                        return;
                    }
                    App.MainActivity.Title = "Параметры";
                    App.CurrentFragmentNumber = 3;
                    App.MainActivity.InvalidateOptionsMenu();
                    fragment = new FragmentPrefMain();
                    App.navigationView.Menu.GetItem(3).SetChecked(true);
                    break;
                case 4:
                    App.MainActivity.Title = "Технический журнал";
                    App.CurrentFragmentNumber = 4;
                    App.MainActivity.InvalidateOptionsMenu();
                    fragment = FragmentLog.NewInstance();
                    App.navigationView.Menu.GetItem(2).SetChecked(true);

                    break;
            }

            // The main screen replaces the current content without adding to the back stack. Every
            // other screen is added to the back stack, so Back returns to the previous one.
            if (App.CurrentFragmentNumber == 1)
            {
                // Вставляем фрагмент, заменяя текущий фрагмент
                App.fragManager.BeginTransaction().Replace(Resource.Id.content_frame, fragment).Commit();
            }
            else
            {
                App.fragManager.BeginTransaction().Replace(Resource.Id.content_frame, fragment).AddToBackStack(null).Commit();
            }
        }

        /// <summary>
        /// Turns drawer item IDs into ListItemClicked numbers. The drawer is closed even for
        /// unknown IDs, and returning true shows the item as selected.
        /// </summary>
        public bool OnNavigationItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Resource.Id.nav_home:
                    item.SetChecked(true);
                    ListItemClicked(1);
                    break;
                case Resource.Id.nav_settings:
                    item.SetChecked(true);
                    ListItemClicked(2);
                    break;
                case Resource.Id.nav_prefer:
                    item.SetChecked(true);
                    ListItemClicked(3);
                    break;
                case Resource.Id.nav_logs:
                    item.SetChecked(true);
                    ListItemClicked(4);
                    break;
            }

            var drawer = FindViewById<DrawerLayout>(Resource.Id.drawer_layout);
            drawer.CloseDrawer(Android.Support.V4.View.GravityCompat.Start);
            return true;
        }
        

        /// <summary>
        /// Back is handled here only on the main screen. In kiosk mode it is swallowed, and base is
        /// not called, so the default Back handling does not run. Otherwise Finish is called only
        /// after the user confirms the exit prompt. On other screens, and for other keys, the base
        /// handler runs and pops the fragment back stack.
        /// </summary>
        public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
        {
            if (e.KeyCode == Keycode.Back) //Возврат
            {
                if (App.CurrentFragmentNumber == 1 && App.KioskMode)
                {
                    return false;
                }

                if (App.CurrentFragmentNumber == 1)
                {
                    new AlertDialog.Builder(App.MainActivity).SetMessage(Resource.String.Exit)
                        .SetPositiveButton(Resource.String.EnterText, delegate
                        {
                            App.MainActivity.Finish();
                        })
                        .SetNegativeButton(Resource.String.cancel, delegate { return; })
                        .Show();
                    return false;
                }
            }

            return base.OnKeyDown(keyCode, e);
        }
    }
}
