/*
 * Drives a device through its settings to turn on FTP upload, registers workers, and then reads
 * the uploaded files straight from the folder the local FTP server writes to. Each test compares
 * them with the device's own database through ReportTests. The constructor runs the server script
 * before every test. Each test instance uses its own random device name, and that name becomes
 * part of the uploaded file names. Sheet and Xml poll with Device.Until, because a file may be
 * seen while it is still being written.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace WorkTime.Tests
{
    public class FtpTests
    {
        internal const string Dir = "/tmp/worktime-ftp";   // stubs/ftp-server.sh: localhost:2121, user and password worktime
        /// <summary>
        /// This holds "t" and eight hex digits. It is the device name and part of every uploaded
        /// file name, so Uploaded finds only this test's files.
        /// </summary>
        readonly string name = "t" + Guid.NewGuid().ToString("N").Substring(0, 8);

        public FtpTests() => Server();

        internal static void Server()
        {
            // Four levels up from the build output folder is the folder that holds stubs.
            var root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
            using (var p = Process.Start(new ProcessStartInfo("bash", Path.Combine(root, "stubs/ftp-server.sh")) { UseShellExecute = false }))
            {
                // There is no timeout here; any nonzero exit of the script fails the test.
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
        }

        // Through the settings to the FTP screen, the given preference commands, back to the main screen.
        internal static string[] Ftp(params string[] prefs) =>
            new[] { "tap nav_prefer", "pref FTPSets" }.Concat(prefs).Concat(new[] { "back", "tap nav_home", "wait 500" }).ToArray();

        /// <summary>
        /// The device name is set on the device screen before the FTP screen sets address and
        /// credentials.
        /// </summary>
        internal static string[] Setup(string name) => new[] { "tap nav_prefer", "pref FTPEnable", "pref DeviceSets", "pref DeviceName " + name, "back" }
            .Concat(Ftp("pref FTPaddress localhost:2121", "pref FTPuser worktime", "pref FTPpassword worktime")).ToArray();

        /// <summary>
        /// Selects the given row of the worker list, then taps the IN or OUT button.
        /// </summary>
        static string[] Register(int row, string button) => new[] { "item listviewWorkers " + row, "tap " + button };

        /// <summary>
        /// Matches date_name_*.ext. Single throws on zero or several matches, and Until counts that
        /// as false, so callers simply retry until the one file appears.
        /// </summary>
        string Uploaded(string date, string ext) => Directory.GetFiles(Dir, date + "_" + name + "_*." + ext).Single();

        // The rows of the uploaded workbook, once it is there whole.
        string[] Sheet(string date)
        {
            string[] rows = null;
            // A missing file, or a workbook too short to parse, throws; Until retries, and rows is
            // set only by a parse that succeeds.
            Assert.True(Device.Until(() => { using (var f = File.OpenRead(Uploaded(date, "xlsx"))) rows = ReportTests.Sheet(f); return true; }));
            return rows;
        }

        // The uploaded XML, once it is there whole.
        string Xml(string date)
        {
            string xml = null;
            // The closing root tag shows that the whole file has arrived.
            Assert.True(Device.Until(() => (xml = File.ReadAllText(Uploaded(date, "xml"))).Contains("</DocumentElement>")));
            return xml;
        }

        [Fact]
        public void RegistrationUploadsTheDaysReport()
        {
            using (var d = new Device())
            {
                d.Step(Device.ToMain.Concat(Setup(name)).Concat(Register(3, "ButtonIN")).ToArray());
                // The default upload is named by today's date and must hold the same rows as the
                // device's database.
                Assert.Equal(ReportTests.Rows(d.Folder), Sheet(DateTime.Now.ToString("dd.MM.yyyy")));
            }
        }

        [Fact]
        public void MonthOrDayXlsxOrXmlAndFailuresOnlyLogged()
        {
            using (var d = new Device())
            {
                string month = DateTime.Now.ToString("MM.yyyy"), day = DateTime.Now.ToString("dd.MM.yyyy");
                // After this first NewDayFileFTP the file is expected under the month; after the
                // second one, further down, it is expected under the day again.
                d.Step(Device.ToMain.Concat(Setup(name)).Concat(Ftp("pref NewDayFileFTP")).Concat(Register(3, "ButtonIN")).ToArray());
                Assert.Equal(ReportTests.Rows(d.Folder), Sheet(month));
                d.Step(Ftp("pref FTPXMLFormat").Concat(Register(3, "ButtonOUT")).ToArray());
                Assert.Contains("<UserName>Тестовый Сотрудник 1</UserName>", Xml(month));
                d.Step(Ftp("pref NewDayFileFTP").Concat(Register(4, "ButtonIN")).ToArray());
                Assert.Contains("<UserName>Тестовый Сотрудник 2</UserName>", Xml(day));
                d.Step(Ftp("pref FTPpassword wrong").Concat(Register(4, "ButtonOUT")).ToArray());
                // 530 is the FTP reply to a failed login; LogUntil reopens the log screen until
                // that reply shows.
                var log = d.LogUntil("(530)");
                // The failed upload is logged with the daily file name of this device.
                Assert.Contains("Error sending to FTP (ftp://localhost:2121/" + day + "_" + name, log);
                // The registrations stand: Сотрудник 2 left (wrong password).
                Assert.Equal(new[] { "Тестовый Сотрудник 1 1", "Тестовый Сотрудник 2 1" },
                    ReportTests.Db(d.Folder, "SELECT UserName || ' ' || (ifnull(WorkEnd, '') <> '') FROM TimeSheet ORDER BY UserName"));
            }
        }
    }
}
