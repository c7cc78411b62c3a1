/*
 * These tests cover startup and navigation: the permission wizard, the first main start creating
 * the database and preferences, and the drawer screens. They also cover the settings password,
 * closing with back, kiosk mode, restart from the menu, and a technical log that outlasts a stop.
 * Most tests reach the main screen through Device.ToMain or Main, then read the text dumps.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace WorkTime.Tests
{
    public class StartTests
    {
        const string Next = "tap ButtonPermissionWizardNext";

        [Fact]
        public void StartShowsTheWizardsFirstPage()
        {
            using (var d = new Device())
            {
                var o = d.Run("screen");
                Assert.Contains("activity: PermissionWizardActivity", o);
                Assert.Contains("Для работы приложения необходимо дать следующие разрешения", o);
                Assert.Contains("ButtonPermissionWizardNext Button \"Далее\"", o);
            }
        }

        [Fact]
        public void WizardAsksEachPermissionAndIsSkippedOnceGranted()
        {
            using (var d = new Device())
            {
                // Storage is denied, the wizard goes back, then storage and camera are allowed and
                // location is denied. The last Next leaves the wizard.
                var o = d.Run(Next, "deny", "screen", "tap ButtonPermissionWizardBack", "screen", Next, "allow", "screen",
                    Next, "allow", Next, "deny", "screen", Next);
                // While storage is refused, the wizard names it and disables Next.
                Assert.Contains("необходимо разрешение «Доступ к внутренней памяти»\"\n  ButtonPermissionWizardBack Button \"Назад\"\n  ButtonPermissionWizardNext Button \"Далее\" disabled", o);
                // Back is disabled on the first page.
                Assert.Contains("Назад\" disabled", o);
                Assert.Contains("Разрешение «Доступ к внутренней памяти» получено.", o);
                Assert.Contains("permission prompt: android.permission.CAMERA", o);
                Assert.Contains("Разрешение «Геолокация» не получено.", o);
                // The denied location permission does not block the launch button.
                Assert.Contains("ButtonPermissionWizardNext Button \"Запуск\"", o);
                Assert.Contains("activity: MainActivity", o);

                // A second run with storage and camera granted goes straight to the main screen.
                o = d.Run("screen");
                Assert.DoesNotContain("permission prompt", o);
                Assert.Contains("activity: MainActivity \"Главная\"", o);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void MainStartMakesTheDatabaseAndShowsTheMainScreen(bool gps)
        {
            using (var d = new Device())
            {
                // The GPS state is set before the app starts, so the start-up check sees it.
                var o = d.Run(new[] { gps ? "gps 55.75 37.62" : "gps off" }.Concat(Device.ToMain)
                    .Concat(new[] { "screen", "tap nav_prefer", "pref DeviceSets", "screen" }).ToArray());
                Assert.Contains("listviewWorkers ListView (5 rows)", o);
                Assert.Contains("Тестовый Сотрудник 3", o);
                Assert.Contains("Тестовый Предмет 1 | Предмет (выдача и возврат)", o);
                Assert.True(File.Exists(Path.Combine(d.Folder, "WorkTime", "WorkTime.db")));
                // "ro.serialno=" is 12 characters, so Substring(12) leaves the serial number that
                // the DeviceID shows.
                var serial = File.ReadAllLines(Path.Combine(d.Folder, "device.properties")).First(l => l.StartsWith("ro.serialno=")).Substring(12);
                Assert.Contains("(DeviceID: " + serial + ")", o);
                Assert.Contains("TimeZone_value", File.ReadAllText(Path.Combine(d.Folder, "shared_prefs", "default.xml")));
                // Only with GPS off does the toast appear, and it is followed by the system
                // location settings.
                Assert.Equal(!gps, o.Contains("toast: Для определения координат необходимо включить GPS!\nactivity: android.settings.LOCATION_SOURCE_SETTINGS"));
            }
        }

        [Fact]
        public void DrawerShowsEachScreen()
        {
            using (var d = new Device())
            {
                var o = d.Main("tap nav_settings", "screen", "tap nav_prefer", "screen", "tap nav_logs", "screen", "tap nav_home", "wait 1500", "screen");
                // In each drawer line, the star marks the item whose screen is shown.
                Assert.Contains("activity: MainActivity \"Список сотрудников\"\n  drawer: nav_home, nav_settings*, nav_logs, nav_prefer", o);
                Assert.Contains("SettingslistView ListView (5 rows)", o);
                Assert.Contains("activity: MainActivity \"Параметры\"\n  drawer: nav_home, nav_settings, nav_logs, nav_prefer*", o);
                Assert.Contains("FTPEnable SwitchPreferenceCompat", o);
                Assert.Contains("activity: MainActivity \"Технический журнал\"\n  drawer: nav_home, nav_settings, nav_logs*, nav_prefer", o);
                Assert.Contains("EditTextLog EditText", o);
                Assert.Contains("activity: MainActivity \"Главная\"\n  drawer: nav_home*, nav_settings, nav_logs, nav_prefer", o.Substring(o.LastIndexOf("Технический журнал")));
            }
        }

        [Fact]
        public void SettingsPasswordKeepsSettingsUntilItIsRight()
        {
            using (var d = new Device())
            {
                // Setting PrefPassword to 123 makes the preferences ask for it. 12 is refused and
                // clears the field; 123 opens them.
                var o = d.Main("tap nav_prefer", "pref DeviceSets", "pref PrefPassword 123", "tap nav_home", "wait 1500",
                    "tap nav_prefer", "type 1 12", "button positive", "screen", "type 1 123", "button positive", "screen");
                var tail = o.Substring(o.IndexOf("dialog: Введите пароль"));
                Assert.Contains("dialog: Неверный пароль\n  - EditText \"\"", tail);
                Assert.Contains("activity: MainActivity \"Параметры\"", tail.Substring(tail.IndexOf("Неверный пароль")));
            }
        }

        [Fact]
        public void BackOnTheMainScreenAsksBeforeClosing()
        {
            using (var d = new Device())
            {
                // The first back is cancelled and the main screen stays. The second back is
                // confirmed, so the app closes before the last dump.
                var o = d.Main("back", "screen", "button negative", "screen", "back", "button positive", "screen");
                Assert.Contains("message TextView \"Закрыть приложение?\"", o);
                Assert.Contains("button negative \"Отмена\"\nactivity: MainActivity \"Главная\"", o);
                Assert.Single(Regex.Matches(o, "activity: MainActivity \"Главная\"").Cast<Match>()); // the last screen finds it closed
            }
        }

        [Fact]
        public void KioskModeIgnoresBackAndBringsTheAppBack()
        {
            using (var d = new Device())
            {
                // In kiosk mode, back shows no close prompt, and pressing home brings the app back
                // after the wake lock.
                var o = d.Main("tap nav_prefer", "pref DeviceSets", "pref KioskMode", "tap nav_home", "wait 1500", "back", "screen", "home", "wait 1500", "screen");
                Assert.DoesNotContain("Закрыть приложение?", o);
                var woke = o.IndexOf("wake lock: ScreenWakeLock");
                Assert.True(woke > 0, o);
                Assert.Contains("activity: MainActivity\n", o.Substring(woke));
                Assert.Contains("activity: MainActivity \"Главная\"", o.Substring(woke));
            }
        }

        [Fact]
        public void ResetAppRestartsTheMainActivity()
        {
            using (var d = new Device())
            {
                var o = d.Main("tap ImageButtonSettingMenu", "tap MainNavigationMenu_ResetApp", "wait 1500", "screen");
                // The anchors count only bare activity lines: one for the first start and one for
                // the restart.
                Assert.Equal(2, Regex.Matches(o, "^activity: MainActivity$", RegexOptions.Multiline).Count);
                Assert.Contains("activity: MainActivity \"Главная\"", o);
            }
        }

        [Fact]
        public void LogShowsWhatFailedAndKeepsIt()
        {
            using (var d = new Device())
            {
                // A registration with FTP pointed at port 1 must fail to send and log it.
                d.Step(Device.ToMain.Concat(new[] { "tap nav_prefer", "pref FTPEnable true", "pref FTPSets", "pref FTPaddress localhost:1", "tap nav_home", "wait 1500",
                    "item listviewWorkers 3", "tap ButtonIN" }).ToArray());
                var log = d.LogUntil("Error sending to FTP (ftp://localhost:1/");
                log = log.Substring(log.LastIndexOf("EditTextLog EditText"));
                // The internet-time error is logged before the FTP error.
                Assert.True(log.IndexOf("Error get internet time") < log.IndexOf("Error sending to FTP"), log);
                d.Stop();
                // After the app is stopped, a fresh run's log still shows the FTP error.
                Assert.Contains("Error sending to FTP (ftp://localhost:1/", d.Run("wait 1500", "tap nav_logs", "screen"));
            }
        }
    }
}
