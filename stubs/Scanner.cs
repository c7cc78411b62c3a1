// Stand-in for ZXing.Net.Mobile: ZXing.Result/BarcodeFormat as the app reads them, ZXing.Mobile (options,
// ZXingScannerFragment) and ZXing.Net.Mobile.Android.PermissionsHandler (the camera permission).
// The camera's frame is the image in front of it (StandIn.Device.CameraImage, or a dark frame when nothing is there), turned into NV21 as
// a phone's preview gives it; the real ZXing.Net (extern alias, kept off the app's compile) decodes it.
extern alias ZXingNet;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using StandIn;
using ZXN = ZXingNet::ZXing;

namespace ZXing
{
    public enum BarcodeFormat { QR_CODE, EAN_13, All_1D }

    public class Result
    {
        public string Text { get; }
        /// <summary>The frame the result came from (with GetPhotoWithResult, or for GetCurrentImage).</summary>
        public global::Android.Graphics.YuvImage SourceYuv { get; }
        public int SourceWidth { get; }
        public int SourceHeight { get; }
        internal Result(string text, global::Android.Graphics.YuvImage frame)
        {
            Text = text; SourceYuv = frame;
            SourceWidth = frame?.Width ?? 0; SourceHeight = frame?.Height ?? 0;
        }
    }
}

namespace ZXing.Mobile
{
    public static class MobileBarcodeScanner
    {
        internal static global::Android.App.Application Application;
        public static void Initialize(global::Android.App.Application application) => Application = application;
    }

    public class MobileBarcodeScanningOptions
    {
        public List<BarcodeFormat> PossibleFormats { get; set; } = new List<BarcodeFormat>();
        public bool UseFrontCameraIfAvailable { get; set; }
        public bool UseHighResolution { get; set; }
        public bool GetPhotoWithResult { get; set; }
        public int DelayBetweenContinuousScans { get; set; } = 1000;
    }
}

namespace ZXing.Net.Mobile.Android
{
    public static class PermissionsHandler
    {
        public static bool NeedsPermissionRequest(global::Android.Content.Context context) => !Device.IsGranted(global::Android.Manifest.Permission.Camera);
        public static System.Threading.Tasks.Task<bool> RequestPermissionsAsync(global::Android.App.Activity activity) =>
            Device.RequestPermissions(new[] { global::Android.Manifest.Permission.Camera });
    }
}

namespace ZXing.Mobile
{
    using YuvImage = global::Android.Graphics.YuvImage;

    /// <summary>The camera preview with the scanner. Scanning runs on its own thread, as on a phone: every
    /// 150 ms it takes a frame while the camera is open (fragment and activity resumed, CAMERA granted) and
    /// calls the app back there with a decoded code, at most once per DelayBetweenContinuousScans, or with
    /// the frame itself ("CurrentImage") after GetCurrentImage.</summary>
    public class ZXingScannerFragment : global::Android.Support.V4.App.Fragment
    {
        const int FrameDelay = 150;
        public bool UseCustomOverlayView { get; set; }
        public global::Android.Views.View CustomOverlayView { get; set; }
        Action<Result> callback;
        MobileBarcodeScanningOptions options;
        volatile Thread loop;
        volatile bool paused, wantImage;

        public override global::Android.Views.View OnCreateView(global::Android.Views.LayoutInflater inflater, global::Android.Views.ViewGroup container, global::Android.OS.Bundle savedInstanceState)
        {
            var preview = new global::Android.Widget.FrameLayout(Context);
            if (UseCustomOverlayView && CustomOverlayView != null) preview.AddView(CustomOverlayView);
            return preview;
        }
        public override void OnResume() { base.OnResume(); paused = false; }
        public override void OnPause() { paused = true; base.OnPause(); }
        public override void OnDestroy() { StopScanning(); base.OnDestroy(); }
        public new void Dispose() { StopScanning(); base.Dispose(); }

        public void StartScanning(Action<Result> scanResultCallback, MobileBarcodeScanningOptions options = null)
        {
            callback = scanResultCallback;
            this.options = options ?? new MobileBarcodeScanningOptions();
            wantImage = false;
            var t = new Thread(Loop) { IsBackground = true, Name = "scanner" };
            loop = t;
            t.Start();
        }
        public void StopScanning() => loop = null;
        /// <summary>Asks for the next frame while scanning; a closed camera gives none.</summary>
        public void GetCurrentImage() { if (loop != null) wantImage = true; }

        bool CameraOpen => !paused && Activity != null && Activity.resumed && !Activity.IsFinishing
            && Device.IsGranted(global::Android.Manifest.Permission.Camera);

        void Loop()
        {
            var last = DateTime.MinValue;
            bool open = false;
            while (loop == Thread.CurrentThread)
            {
                Thread.Sleep(FrameDelay);
                if (loop != Thread.CurrentThread || !CameraOpen) { open = false; continue; }
                if (!open) Device.Print("camera: " + (options.UseFrontCameraIfAvailable ? "front" : "back")); // the preview comes on
                open = true;
                var frame = Frame(out string code);
                Result result = null;
                if (wantImage) { wantImage = false; result = new Result("CurrentImage", frame); }
                else if (code != null && (DateTime.Now - last).TotalMilliseconds >= options.DelayBetweenContinuousScans)
                {
                    last = DateTime.Now;
                    result = new Result(code, options.GetPhotoWithResult ? frame : null);
                }
                if (result == null) continue;
                try { callback?.Invoke(result); }
                catch (Exception e) { Device.Print("error: " + e.GetBaseException().Message); }
            }
        }

        // The last frame, kept while the same image (or nothing) stays in front of the camera.
        static readonly object gate = new object();
        static string frameKey, frameCode;
        static YuvImage frameImage;

        YuvImage Frame(out string code)
        {
            var path = Device.CameraImage;
            var formats = options.PossibleFormats ?? new List<BarcodeFormat>();
            var key = path == null || !File.Exists(path) ? "none " + options.UseHighResolution
                : path + " " + File.GetLastWriteTimeUtc(path).Ticks + " " + string.Join(",", formats);
            lock (gate)
            {
                if (key != frameKey)
                {
                    frameKey = key;
                    frameCode = null;
                    frameImage = null;
                    if (path != null && File.Exists(path))
                        try
                        {
                            using (var img = System.Drawing.Image.FromFile(path)) frameImage = YuvImage.FromImage(img);
                            frameCode = Decode(frameImage, formats);
                        }
                        catch (Exception e) { Device.Print("error: camera image " + path + ": " + e.Message); }
                    if (frameImage == null)
                    {
                        var size = options.UseHighResolution ? global::Android.Hardware.Camera.PreviewSizes[0] : new global::Android.Hardware.Camera.Size(640, 480);
                        var d = new byte[size.Width * size.Height * 3 / 2];
                        for (int i = size.Width * size.Height; i < d.Length; i++) d[i] = 128;
                        frameImage = new YuvImage(d, size.Width, size.Height);
                    }
                }
                code = frameCode;
                return frameImage;
            }
        }

        static string Decode(YuvImage frame, List<BarcodeFormat> formats)
        {
            var reader = new ZXN.BarcodeReaderGeneric();
            if (formats.Count > 0)
                reader.Options.PossibleFormats = formats.Select(f => (ZXN.BarcodeFormat)Enum.Parse(typeof(ZXN.BarcodeFormat), f.ToString())).ToList();
            return reader.Decode(new ZXN.PlanarYUVLuminanceSource(frame.data, frame.Width, frame.Height, 0, 0, frame.Width, frame.Height, false))?.Text;
        }
    }
}
