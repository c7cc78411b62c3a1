// Stand-in for Android.Hardware.Camera (the old camera API): the device has two cameras, back (0) and
// front (1), with a fixed list of preview sizes. Opening one needs the CAMERA permission.
using System.Collections.Generic;
using StandIn;

namespace Android.Hardware
{
    public enum CameraFacing { Back = 0, Front = 1 }

    public class Camera : Java.Lang.Object
    {
        internal static readonly Size[] PreviewSizes = { new Size(1920, 1080), new Size(1280, 720), new Size(800, 600), new Size(640, 480), new Size(320, 240) };
        public static int NumberOfCameras => 2;
        public static void GetCameraInfo(int cameraId, CameraInfo info) => info.Facing = cameraId == 1 ? CameraFacing.Front : CameraFacing.Back;
        public static Camera Open(int cameraId)
        {
            if (cameraId < 0 || cameraId >= NumberOfCameras || !Device.IsGranted(Android.Manifest.Permission.Camera))
                throw new System.Exception("Fail to connect to camera service");
            return new Camera();
        }
        public Parameters GetParameters() => new Parameters();
        public void Release() { }

        public class CameraInfo : Java.Lang.Object { public CameraFacing Facing; }
        public class Parameters : Java.Lang.Object { public IList<Size> SupportedPreviewSizes => new List<Size>(PreviewSizes); }
        public class Size : Java.Lang.Object
        {
            public int Width, Height;
            public Size(int w, int h) { Width = w; Height = h; }
        }
    }
}
