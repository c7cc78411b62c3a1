// Stand-in for the Xamarin plug-ins: Plugin.Permissions, Plugin.CurrentActivity, Plugin.Geolocator and
// Plugin.FilePicker. Permissions are the device's grants (StandIn.Device.IsGranted/RequestPermissions),
// the position is the device's location fix, and the picker is the device's file picker.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using StandIn;

namespace Plugin.Permissions.Abstractions
{
    public enum Permission { Camera, Location, Storage }
    public enum PermissionStatus { Denied, Granted, Unknown }
}

namespace Plugin.Permissions
{
    using Plugin.Permissions.Abstractions;

    public static class CrossPermissions { public static PermissionsImplementation Current => PermissionsImplementation.Current; }

    public class PermissionsImplementation
    {
        public static PermissionsImplementation Current { get; } = new PermissionsImplementation();

        static string[] Names(Permission p) =>
            p == Permission.Storage ? new[] { Android.Manifest.Permission.ReadExternalStorage, Android.Manifest.Permission.WriteExternalStorage }
            : p == Permission.Camera ? new[] { Android.Manifest.Permission.Camera } : new[] { Android.Manifest.Permission.AccessFineLocation };

        static PermissionStatus Status(Permission p) => Names(p).All(Device.IsGranted) ? PermissionStatus.Granted : PermissionStatus.Denied;

        /// <summary>Already completed: the app reads .Result on the UI thread.</summary>
        public Task<PermissionStatus> CheckPermissionStatusAsync(Permission permission) => Task.FromResult(Status(permission));

        const int RequestCode = 24;
        TaskCompletionSource<bool> pending;

        /// <summary>Asks for what is not granted yet through the current activity; completes when the activity
        /// hands the answer on to OnRequestPermissionsResult.</summary>
        public async Task<Dictionary<Permission, PermissionStatus>> RequestPermissionsAsync(params Permission[] permissions)
        {
            var missing = permissions.SelectMany(Names).Distinct().Where(n => !Device.IsGranted(n)).ToArray();
            if (missing.Length > 0)
            {
                pending = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                Android.Support.V4.App.ActivityCompat.RequestPermissions(Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity, missing, RequestCode);
                await pending.Task;
            }
            return permissions.Distinct().ToDictionary(p => p, Status);
        }

        /// <summary>The activity's permission result, which ends the request made above.</summary>
        public void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults)
        {
            if (requestCode == RequestCode) pending?.TrySetResult(true);
        }
    }
}

namespace Plugin.CurrentActivity
{
    public class CrossCurrentActivity
    {
        public static CrossCurrentActivity Current { get; } = new CrossCurrentActivity();
        Android.App.Activity initial;
        /// <summary>The activity in front, as the plug-in tracks it from the activities' lifecycle.</summary>
        public Android.App.Activity Activity => Device.Top ?? initial;
        public void Init(Android.App.Activity activity, Android.OS.Bundle bundle) => initial = activity;
    }
}

namespace Plugin.Geolocator.Abstractions
{
    public class Position
    {
        public DateTimeOffset Timestamp { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }
}

namespace Plugin.Geolocator
{
    using Plugin.Geolocator.Abstractions;

    public static class CrossGeolocator
    {
        public static bool IsSupported => true;
        public static GeolocatorImplementation Current { get; } = new GeolocatorImplementation();
    }

    public class GeolocatorImplementation
    {
        public double DesiredAccuracy { get; set; } = 100;
        public bool IsGeolocationAvailable => true;

        /// <summary>The device's fix; without one it waits for a fix until the timeout and then fails.</summary>
        public async Task<Position> GetPositionAsync(TimeSpan? timeout = null, CancellationToken? token = null, bool includeHeading = false)
        {
            if (!Device.IsGranted(Android.Manifest.Permission.AccessFineLocation)) throw new UnauthorizedAccessException("Location permission is not granted");
            var end = timeout.HasValue ? DateTime.UtcNow + timeout.Value : DateTime.MaxValue;
            while (true)
            {
                var fix = Device.Location;
                if (fix != null) return new Position { Latitude = fix[0], Longitude = fix[1], Timestamp = DateTimeOffset.Now };
                if (DateTime.UtcNow >= end || token?.IsCancellationRequested == true) throw new TaskCanceledException("No location fix");
                await Task.Delay(100).ConfigureAwait(false);
            }
        }
    }
}

namespace Plugin.FilePicker.Abstractions
{
    public class FileData
    {
        public FileData(string path) { FilePath = path; }
        public string FilePath { get; }
    }
}

namespace Plugin.FilePicker
{
    using Plugin.FilePicker.Abstractions;

    public static class CrossFilePicker { public static FilePickerImplementation Current { get; } = new FilePickerImplementation(); }

    public class FilePickerImplementation
    {
        /// <summary>Null when the user picks nothing.</summary>
        public async Task<FileData> PickFile()
        {
            var path = await Device.PickFile();
            return path == null ? null : new FileData(path);
        }
    }
}
