/*
 * These tests exercise the preferences: how values are shown and masked in the screen dump,
 * whether they survive into a second script and are used, licence PIN activation, and cleanup of
 * bad input. Settings are changed through "pref" steps, and the results are read from the screen
 * dumps, toasts and the TimeSheet Host column. Tests that steer licensing set Device.Env entries
 * before the first step.
 */
using System.IO;
using System.Linq;
using Mono.Data.Sqlite;
using Xunit;

namespace WorkTime.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Four groups of five characters joined by three hyphens make 23 characters, the form the
        /// app demands.
        /// </summary>
        const string Pin = "pref PinCode 12345-ABCDE-12345-ABCDE";

        [Fact]
        public void SettingsAreShownMaskedKeptThroughARestartAndUsed()
        {
            using (var d = new Device())
            {
                d.Main("tap nav_prefer", "pref FTPEnable", "pref FTPSets", "pref FTPuser kiosk", "pref FTPpassword secret", "back", "pref DeviceSets", "pref DeviceName Касса 1");
                var o = d.Run("tap nav_prefer", "screen", "pref FTPSets", "screen", "tap nav_home", "wait 1500", "item listviewWorkers 3", "tap ButtonIN");
                // The switch must still read on, immediately followed by the FTP settings screen
                // entry.
                Assert.Matches("FTPEnable .* = on\n  FTPSets PreferenceScreen", o);
                Assert.Contains("FTPuser EditTextPreference \"Пользователь FTP\" (kiosk) = kiosk", o);
                // The password is masked both in the summary and in the value.
                Assert.Contains("FTPpassword EditTextPreference \"Пароль FTP\" (******) = ******", o);
                using (var c = new SqliteConnection("Data Source=" + Path.Combine(d.Folder, "WorkTime", "WorkTime.db")))
                {
                    c.Open();
                    Assert.Equal("Касса 1", new SqliteCommand("SELECT group_concat(Host) FROM TimeSheet", c).ExecuteScalar()); // each registration names the device
                }
            }
        }

        [Fact]
        public void PinIsRefusedByTheLicenceServerAndTheLimitStays()
        {
            using (var d = new Device())
            {
                // Port 0 lets the OS choose a free port. The listener is stopped before the app
                // runs, and the address reaches the app through Env.
                var free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
                free.Start();
                d.Env["WORKTIME_ACTADR"] = "http://localhost:" + ((System.Net.IPEndPoint)free.LocalEndpoint).Port + "/activate?id="; // this device's own stand-in
                free.Stop();
                d.Step(Device.ToMain);
                var o = d.Step("tap nav_prefer", "pref DeviceSets", Pin, "screen");
                Assert.Contains("toast: Недействительный PIN код!", o);
                // The DeviceID shown is WT and digits, and the limit stays 10.
                Assert.Matches(@"PinCode EditTextPreference ""Пин-код количества сотрудников \(DeviceID: WT\d+\)"" \(Текущее ограничение: 10\)", o);
            }
        }

        [Fact]
        public void PinOfWrongFormatOrWithoutServerIsNotActivated()
        {
            using (var d = new Device())
            {
                d.Env["WORKTIME_LICENCE"] = "off";
                d.Env["WORKTIME_ACTADR"] = "http://127.0.0.1:1/activate?id="; // nothing listens there
                d.Step(Device.ToMain);
                // "12345-12345" has two groups and 11 characters, so it fails the format check.
                // The well-formed PIN then fails to connect because port 1 is the target.
                var o = d.Step("tap nav_prefer", "pref DeviceSets", "pref PinCode 12345-12345", Pin, "wait 300");
                Assert.Contains("toast: Неверный пин-код: нужно 4 группы символов через дефис, всего 23 символа\n", o);
                Assert.Contains("toast: Ошибка соединения с сервером активации, проверьте, что на данном устройстве есть интернет.\n", o);
            }
        }

        [Fact]
        public void RowsCountIsClampedDeviceNameCleanedAndGpsNeedsPermission()
        {
            using (var d = new Device())
            {
                var toMain = Device.ToMain.ToList();
                toMain[toMain.LastIndexOf("allow")] = "deny"; // no location permission
                // KeepRowsCount is set to a non-number, a value under the minimum and an in-range
                // value, with a dump after each and one more after DeviceName.
                var o = d.Run(toMain.Concat(new[] { "tap nav_prefer", "pref GPSSets", "pref GPSEnable", "screen", "deny", "back", "pref DeviceSets",
                    "pref KeepRowsCount abc", "screen", "pref KeepRowsCount 999", "screen", "pref KeepRowsCount 1500", "screen",
                    @"pref DeviceName a\b/c*d?e""f>g<h|i+j[k]l:m", "screen" }).ToArray());
                Assert.Contains("permission prompt: android.permission.ACCESS_FINE_LOCATION, android.permission.ACCESS_COARSE_LOCATION", o);
                Assert.Contains("GPSEnable SwitchPreferenceCompat \"Записывать координаты GPS\" = off", o);
                // Keeps the last word of each dump line that mentions KeepRowsCount.
                var rows = o.Split('\n').Where(l => l.Contains("KeepRowsCount")).Select(l => l.Substring(l.LastIndexOf(' ') + 1));
                // "abc" falls back to 100000, 999 is raised to 1000, 1500 is kept, and the last
                // dump still shows 1500.
                Assert.Equal(new[] { "100000", "1000", "1500", "1500" }, rows.ToArray());
                // Each of the special characters becomes a space.
                Assert.Contains("DeviceName EditTextPreference \"Имя устройства\" (a b c d e f g h i j k l m) = a b c d e f g h i j k l m", o);
            }
        }
    }
}
