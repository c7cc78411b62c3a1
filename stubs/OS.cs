// Stand-in for Android.OS (Build, Environment, PowerManager), Android.Provider.Settings,
// Android.Manifest.Permission, Android.Content.PM.Permission and Android.Locations.LocationManager.
// Device identity comes from StandIn.Device.Props; external storage is a folder under Device.Root.
using System.IO;
using StandIn;

namespace Android.OS
{
    public static class Build
    {
        static string Prop(string key) => StandIn.Device.Props.TryGetValue(key, out var v) ? v : "unknown";
        public static string Serial => Prop("ro.serialno");
        public static string Device => Prop("device");
    }

    public static class Environment
    {
        public const string DirectoryPictures = "Pictures";
        public static Java.IO.File ExternalStorageDirectory => new Java.IO.File(Path.Combine(StandIn.Device.Root, "sdcard"));
        public static Java.IO.File GetExternalStoragePublicDirectory(string type) => new Java.IO.File(ExternalStorageDirectory, type);
    }

    [System.Flags] public enum WakeLockFlags { Partial = 1, ScreenDim = 6, ScreenBright = 10, Full = 26, AcquireCausesWakeup = 0x10000000 }

    public class PowerManager : Java.Lang.Object
    {
        // The old constants, as the Java class still has them (the app reads them by reflection).
        public const int SCREEN_BRIGHT_WAKE_LOCK = 10, FULL_WAKE_LOCK = 26, ACQUIRE_CAUSES_WAKEUP = 0x10000000;
        public WakeLock NewWakeLock(WakeLockFlags flags, string tag) => new WakeLock(flags, tag);

        public class WakeLock : Java.Lang.Object
        {
            public WakeLockFlags Flags { get; }
            public string Tag { get; }
            internal WakeLock(WakeLockFlags flags, string tag) { Flags = flags; Tag = tag; }
            public void Acquire() { StandIn.Device.Print("wake lock: " + Tag + " (" + Flags + ")"); }
            /// <summary>
            /// Release does nothing here, even for a lock that was never acquired, where Android's
            /// reference-counted wake lock throws.
            /// </summary>
            public void Release() { }
        }
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public const string ActionLocationSourceSettings = "android.settings.LOCATION_SOURCE_SETTINGS";
        public static class Secure
        {
            public const string AndroidId = "android_id";
            public static string GetString(Android.Content.ContentResolver resolver, string name) => Device.Props.TryGetValue(name, out var v) ? v : null;
        }
    }
}

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE", WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE",
                Camera = "android.permission.CAMERA", AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION", AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION",
                ReadContacts = "android.permission.READ_CONTACTS", WriteContacts = "android.permission.WRITE_CONTACTS";
        }
    }
}

namespace Android.Content.PM
{
    public enum Permission { Granted = 0, Denied = -1 }
}

namespace Android.Locations
{
    /// <summary>Providers are on while the device has a location fix.</summary>
    public class LocationManager : Java.Lang.Object
    {
        public const string GpsProvider = "gps", NetworkProvider = "network";
        /// <summary>
        /// The provider name is ignored, so gps and network are always on or off together, unlike
        /// Android, which reports each provider's own setting.
        /// </summary>
        public bool IsProviderEnabled(string provider) => Device.Location != null;
    }
}
