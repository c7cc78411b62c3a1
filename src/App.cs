using System;
using System.Collections.Generic;

namespace WorkTime
{
    /// <summary>
    /// Shared state of the app: the running activity and views, the database and photo folders,
    /// the current registration and the settings that StaticVoids.InitParams reads from the
    /// preferences. The settings start with the same defaults InitParams uses.
    /// </summary>
    public static class App
    {
        #region Activity and views

        public static Android.App.Activity MainActivity;
        public static bool MainActivityVisible = false;
        public static bool IsSendReport = false;
        public static Android.Support.V4.App.FragmentManager fragManager;
        public static Android.Support.Design.Widget.NavigationView navigationView;
        public static Android.Support.V4.App.Fragment _FragmentMain;
        public static Android.Widget.EditText UsersEditTextUser;
        public static ZXing.Mobile.ZXingScannerFragment scanFragment;
        public static Android.Media.MediaPlayer _MediaPlayer;

        // 1 main screen, 2 staff list, 3 settings, 4 log.
        public static int CurrentFragmentNumber = 1;
        // Set by OnNewIntent so the fragment's OnResume after an NFC tag keeps the selection.
        public static bool isNFC = false;

        #endregion

        #region Permissions

        public static int REQUEST_EXTERNAL_STORAGE = 1;
        public static int REQUEST_CAMERA = 2;
        public static string[] PERMISSIONS_STORAGE = { Android.Manifest.Permission.ReadExternalStorage, Android.Manifest.Permission.WriteExternalStorage };
        public static string[] PERMISSIONS_CAMERA = { Android.Manifest.Permission.Camera };
        public static string[] PERMISSIONS_LOCATION = { Android.Manifest.Permission.AccessFineLocation, Android.Manifest.Permission.AccessCoarseLocation };

        #endregion

        #region Device and files

        public static string DeviceID = "";
        public static string SerialOfDevice = "";
        public static string CurrentHost = "";
        public static string CurrentIP = "";
        public static System.Net.IPAddress[] IpAddresses;
        public static Java.Util.TimeZone LocalTimeZone = Java.Util.TimeZone.Default;

        public static string DatabaseFileName = "WorkTime.db";
        public static Java.IO.File _dir;
        public static Java.IO.File _fileBD;
        public static Java.IO.File _tempdir;

        // Activation server that StaticVoids.ActPC asks; on this machine the licence server stand-in.
        public static string ActAdr = System.Environment.GetEnvironmentVariable("WORKTIME_ACTADR") ?? "http://localhost:43733/activate?id=";
        // Staff limit from the activation: 0 = 10, 1 = 25, 2 = 50, 3 = unlimited.
        public static int UCount = 0;

        #endregion

        #region Threads and servers

        public static System.Threading.Thread _ThreadStartWebServer;
        public static System.Threading.Thread _ThreadStartEmailServer;
        public static System.Threading.Thread _ThreadStartFTPServer;
        public static System.Threading.Thread _ThreadStartGetLocation;
        public static System.Threading.Thread _ThreadAutomatics;
        public static System.Threading.Thread _ThreadClearHistory;
        public static System.Threading.Thread _ThreadMakeReport;
        // Stays null until HttpServer.StartServer creates it; the settings switch relies on that.
        public static System.Net.HttpListener _HttpListener;
        // Lower-cased addresses allowed to ask for reports by e-mail.
        public static List<string> RemoteEmails = new List<string>();

        #endregion

        #region Current registration

        // Rows are [name, code (Value1), Value2 (item type or ""), first in, last out].
        public static List<string[]> tableItemsUsers = new List<string[]>();
        public static List<TableItemHistory> tableItemsHistory = new List<TableItemHistory>();
        public static TableItemHistory CurrentItemHistory;
        public static string[] CurrentUser;
        public static int SelectedItem = 0;
        public static bool ListSelected = false;
        public static bool ThisStart = false;
        // Name of the person who takes or returns an item; "" for the user's own entry.
        public static string WhoTake = "";

        public static DateTime CurrentTimeNow = DateTime.Now;
        // Unix seconds plus 78319, as stored in WorkStart and WorkEnd.
        public static long CurrentTimeNowUnix = 0;
        // 1 when CurrentTimeNow came from a time server, 0 for the device clock.
        public static int ExactTime = 0;

        public static double Latitude = 0;
        public static double Longitude = 0;
        public static DateTimeOffset Timestamp;

        // Report period set by StaticVoids.SetDates.
        public static DateTime _FD = DateTime.Today;
        public static DateTime _TD = DateTime.Today;

        #endregion

        #region Settings (StaticVoids.InitParams)

        public static bool WebServerEnable = false;
        public static string WebPassword = "";

        public static bool EmailEnable = false;
        public static string SourceEmail = "";
        public static string SourceEmailPass = "";
        public static string SmtpServer = "";
        public static string SmtpPort = "456";
        public static string ImapServer = "";
        public static string ImapPort = "993";
        public static bool SslEnable = true;
        public static string AllowEmails = "";

        public static bool FTPEnable = false;
        public static string FTPaddress = "";
        public static string FTPuser = "";
        public static string FTPpassword = "";
        public static bool FTPXMLFormat = false;
        public static bool NewDayFileFTP = true;
        public static bool WTServerEnable = false;
        public static string WTaddress = "";

        // "1" one day, "2" shifts that may cross midnight.
        public static string WorkPeriod = "1";

        public static bool CameraEnable = false;
        public static bool GetPhoto = false;
        public static bool UseBackCamera = false;
        public static bool DenyRegisterWithoutPhoto = false;
        public static bool DontShowPhoto = false;
        public static bool DontShowCamera = false;
        public static bool ScannerEnable = false;
        public static string PhotoSize = "1";
        public static int CamWidth = 1280;
        public static int CamHeight = 720;
        public static double CamScale = 720.0 / 1280.0;
        // JPEG quality of the stored photos.
        public static int PicQ = 75;

        public static bool SoundEnable = true;
        public static string INVoice = "";
        public static string OUTVoice = "";

        public static bool GPSEnable = false;
        public static bool DenyRegisterWithoutGPS = false;

        public static bool NFCEnable = false;
        public static bool ManualEnable = true;
        public static bool DenyManualRegister = false;
        public static bool KioskMode = false;

        public static string PrefPassword = "";
        public static string KeepRowsCount = "100000";
        public static string DeviceName = "";
        public static int RNDID = 0;
        public static string LogText = "";

        #endregion
    }
}
