// Stand-in for Android.Media (MediaPlayer, MediaScannerConnection) and Android.Content.Res.AssetFileDescriptor.
// The player plays nothing: starting it prints `sound: NAME` with the name of the file it was given.
using System;
using System.IO;
using StandIn;

namespace Android.Content.Res
{
    /// <summary>An asset opened by AssetManager.OpenFd: the whole file from offset 0.</summary>
    public class AssetFileDescriptor : Java.Lang.Object
    {
        public string Name { get; }
        public Java.IO.FileDescriptor FileDescriptor { get; }
        public long StartOffset => 0;
        public long Length { get; }
        public AssetFileDescriptor(string name, string path) { Name = name; FileDescriptor = new Java.IO.FileDescriptor(path); Length = new FileInfo(path).Length; }
        public void Close() { }   // nothing is held open: the descriptor is the asset's path
    }
}

namespace Android.Media
{
    public class MediaPlayer : Java.Lang.Object
    {
        Java.IO.FileDescriptor source;
        bool prepared, released;
        public void SetDataSource(Java.IO.FileDescriptor fd, long offset, long length)
        {
            if (released || source != null) throw new InvalidOperationException("setDataSource called in wrong state");
            source = fd;
        }
        public void Prepare()
        {
            if (source == null || released) throw new InvalidOperationException("prepare called in wrong state");
            if (!File.Exists(source.Path)) throw new IOException("Prepare failed.: status=0x1");
            prepared = true;
        }
        public void Start()
        {
            if (!prepared || released) throw new InvalidOperationException("start called in wrong state");
            Device.Print("sound: " + Path.GetFileName(source.Path));
        }
        public void Release() { released = true; prepared = false; }
    }

    public static class MediaScannerConnection
    {
        /// <summary>Adds files to the media index; the stand-in keeps none. The app passes no listener.</summary>
        public static void ScanFile(Android.Content.Context context, string[] paths, string[] mimeTypes, object callback) { }
    }
}
