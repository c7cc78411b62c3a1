/*
 * These tests feed camera frames and NFC tags to the app and check which registrations follow.
 * Image writes a 300x300 QR code PNG of the given text, or a blank bitmap when code is null, into
 * the device folder. It returns the path for a camera step. Sheet returns all columns of the first
 * row of a query as objects. The extern alias reaches the ZXing types under the name ZXingNet.
 */
extern alias ZXingNet;
using System.Drawing;
using System.IO;
using Mono.Data.Sqlite;
using Xunit;

namespace WorkTime.Tests
{
    public class ScanTests
    {
        static string Image(Device d, string name, string code)
        {
            var path = Path.Combine(d.Folder, name);
            Directory.CreateDirectory(d.Folder);
            var writer = new ZXingNet::ZXing.BarcodeWriter { Format = ZXingNet::ZXing.BarcodeFormat.QR_CODE, Options = { Width = 300, Height = 300 } };
            // The bitmap is disposed once saved; only the file on disk is used by the camera step.
            using (var b = code == null ? new Bitmap(300, 300) : writer.Write(code)) b.Save(path);
            return path;
        }

        static object[] Sheet(Device d, string sql)
        {
            using (var c = new SqliteConnection("Data Source=" + Path.Combine(d.Folder, "WorkTime", "WorkTime.db")))
            using (var cmd = new SqliteCommand(sql, c))
            {
                c.Open();
                using (var r = cmd.ExecuteReader()) { r.Read(); var v = new object[r.FieldCount]; r.GetValues(v); return v; }
            }
        }

        [Fact]
        public void CameraScanRegistersTheBadgesWorkerWithAPhoto()
        {
            using (var d = new Device())
            {
                // Code 10002 is shown while the staff list is in front. Then a blank frame and
                // code 10001 are shown on the home screen. "camera none" clears the frame between
                // phases.
                var o = d.Main("tap nav_prefer", "pref CameraSets", "pref CameraEnable", "pref GetPhoto", "pref UseBackCamera", "back", "back", "wait 1500",
                    "tap nav_settings", "camera " + Image(d, "10002.png", "10002"), "wait 1000", "camera none", "tap nav_home", "wait 1500",
                    "camera " + Image(d, "blank.png", null), "wait 1000", "camera " + Image(d, "10001.png", "10001"), "wait 1000", "camera none", "screen");
                Assert.Contains("camera: back", o);
                Assert.Matches(@"Тестовый Сотрудник 1 \| \d\d:\d\d", o);
                // one registration: none for the image without a code, none while the staff list was in front
                var row = Sheet(d, "SELECT COUNT(*), MAX(UserName), MAX(PhotoStart) FROM TimeSheet");
                // COUNT comes back as long and the name as text; the photo column is checked
                // separately.
                Assert.Equal(new object[] { 1L, "Тестовый Сотрудник 1" }, new[] { row[0], row[1] });
                // FF D8 is the JPEG start-of-image marker.
                Assert.Equal("FF-D8", System.BitConverter.ToString((byte[])row[2], 0, 2)); // the frame as a JPEG
            }
        }

        [Fact]
        public void NfcTagRegistersItsWorkerOrFillsTheStaffField()
        {
            using (var d = new Device())
            {
                // NFC off: the tag registers nothing
                var o = d.Main("tap nav_settings", "type editTextUserName Иванов Пётр,04a1ff", "tap buttonAddRow", "tap buttonSaveUser", "wait 1500", "nfc 04A1FF", "screen");
                Assert.Contains("Иванов Пётр", o);
                Assert.DoesNotMatch(@"Иванов Пётр \| \d\d:\d\d", o);
                o = d.Run("wait 1500", "tap nav_prefer", "pref RegistrationSets", "pref NFCEnable", "back", "back", "wait 1500", "nfc 04A1FF", "screen",
                    "tap nav_settings", "type editTextUserName Петров,123", "nfc 0BADC0DE", "screen");
                Assert.Matches(@"Иванов Пётр \| \d\d:\d\d", o);
                // On the staff screen, a tag fills the code: the typed ",123" is replaced by ";"
                // and the tag id in lower case.
                Assert.Contains("editTextUserName EditText \"Петров;0badc0de\"", o);
            }
        }
    }
}
