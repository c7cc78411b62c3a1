// Stand-in for Xamarin.Essentials (TextToSpeech, Share, Launcher). The device has no voice and no other
// apps: speaking prints `speak: TEXT`, sharing a file prints `share: PATH`, opening one prints `open: PATH`.
using System.IO;
using System.Threading.Tasks;
using StandIn;

namespace Xamarin.Essentials
{
    public static class TextToSpeech
    {
        public static Task SpeakAsync(string text) { Device.Print("speak: " + text); return Task.CompletedTask; }
    }

    public class FileBase
    {
        public FileBase(string fullPath) { FullPath = fullPath; }
        public string FullPath { get; }
        /// <summary>Hands the file to another app, which fails for a file that is not there.</summary>
        internal Task Hand(string verb)
        {
            if (!File.Exists(FullPath)) return Task.FromException(new FileNotFoundException(FullPath));
            Device.Print(verb + ": " + FullPath);
            return Task.CompletedTask;
        }
    }
    public class ShareFile : FileBase { public ShareFile(string fullPath) : base(fullPath) { } }
    public class ReadOnlyFile : FileBase { public ReadOnlyFile(string fullPath) : base(fullPath) { } }

    public class ShareFileRequest
    {
        public string Title { get; set; }
        public ShareFile File { get; set; }
    }
    public class OpenFileRequest
    {
        public ReadOnlyFile File { get; set; }
    }

    public static class Share { public static Task RequestAsync(ShareFileRequest request) => request.File.Hand("share"); }
    public static class Launcher { public static Task OpenAsync(OpenFileRequest request) => request.File.Hand("open"); }
}
