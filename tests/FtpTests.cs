using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace WorkTime.Tests
{
    public class FtpTests
    {
        const string Dir = "/tmp/worktime-ftp";   // stubs/ftp-server.sh: localhost:2121, user and password worktime
        readonly string name = "t" + Guid.NewGuid().ToString("N").Substring(0, 8);

        public FtpTests()
        {
            var root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
            using (var p = Process.Start(new ProcessStartInfo("bash", Path.Combine(root, "stubs/ftp-server.sh")) { UseShellExecute = false }))
            {
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
        }

        // Through the settings to the FTP screen, the given preference commands, back to the main screen.
        static string[] Ftp(params string[] prefs) =>
            new[] { "tap nav_prefer", "pref FTPSets" }.Concat(prefs).Concat(new[] { "back", "tap nav_home", "wait 500" }).ToArray();

        string[] Setup() => new[] { "tap nav_prefer", "pref FTPEnable", "pref DeviceSets", "pref DeviceName " + name, "back" }
            .Concat(Ftp("pref FTPaddress localhost:2121", "pref FTPuser worktime", "pref FTPpassword worktime")).ToArray();

        static string[] Register(int row, string button) => new[] { "item listviewWorkers " + row, "tap " + button, "wait 1000" };

        string Uploaded(string date, string ext) => Directory.GetFiles(Dir, date + "_" + name + "_*." + ext).Single();

        [Fact]
        public void RegistrationUploadsTheDaysReport()
        {
            using (var d = new Device())
            {
                d.Main(Setup().Concat(Register(3, "ButtonIN")).ToArray());
                using (var f = File.OpenRead(Uploaded(DateTime.Now.ToString("dd.MM.yyyy"), "xlsx")))
                    Assert.Equal(ReportTests.Rows(d.Folder), ReportTests.Sheet(f));
            }
        }

        [Fact]
        public void MonthOrDayXlsxOrXmlAndFailuresOnlyLogged()
        {
            using (var d = new Device())
            {
                var o = d.Main(Setup().Concat(Ftp("pref NewDayFileFTP")).Concat(Register(3, "ButtonIN"))
                    .Concat(Ftp("pref FTPXMLFormat")).Concat(Register(3, "ButtonOUT"))
                    .Concat(Ftp("pref NewDayFileFTP")).Concat(Register(4, "ButtonIN"))
                    .Concat(Ftp("pref FTPpassword wrong")).Concat(Register(4, "ButtonOUT"))
                    .Concat(Ftp("pref FTPaddress localhost:1")).Concat(Register(5, "ButtonIN"))
                    .Concat(new[] { "tap nav_logs", "screen" }).ToArray());
                string month = DateTime.Now.ToString("MM.yyyy"), day = DateTime.Now.ToString("dd.MM.yyyy");
                using (var f = File.OpenRead(Uploaded(month, "xlsx"))) Assert.Equal(ReportTests.Rows(d.Folder).Take(1), ReportTests.Sheet(f));
                Assert.Contains("<UserName>Тестовый Сотрудник 1</UserName>", File.ReadAllText(Uploaded(month, "xml")));
                Assert.Contains("<UserName>Тестовый Сотрудник 2</UserName>", File.ReadAllText(Uploaded(day, "xml")));
                Assert.Contains("Error sending to FTP (ftp://localhost:2121/" + day + "_" + name, o);
                Assert.Contains("(530)", o);
                Assert.Contains("Error sending to FTP (ftp://localhost:1/" + day + "_" + name, o);
                // The registrations stand: Сотрудник 2 left (wrong password), Сотрудник 3 came (server down).
                Assert.Equal(new[] { "Тестовый Сотрудник 1 1", "Тестовый Сотрудник 2 1", "Тестовый Сотрудник 3 0" },
                    ReportTests.Db(d.Folder, "SELECT UserName || ' ' || (ifnull(WorkEnd, '') <> '') FROM TimeSheet ORDER BY UserName"));
            }
        }
    }
}
