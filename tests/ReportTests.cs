/*
 * These tests check the spreadsheet reports against the database row for row. Db returns the first
 * column of every row of a query as strings. Rows builds "name HH:mm" strings in the report's
 * order. Sheet reads the same pairs from columns B and F of the workbook's first sheet. Each test
 * drives the report menu, waits for the share, open, toast or log line it expects, and then
 * compares files or output.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using Mono.Data.Sqlite;
using Xunit;

namespace WorkTime.Tests
{
    public class ReportTests
    {
        // First column of a query on the device's database.
        internal static string[] Db(string folder, string sql)
        {
            using (var con = new SqliteConnection("Data Source=" + Path.Combine(folder, "WorkTime", "WorkTime.db") + ";Version=3;"))
            {
                con.Open();
                var cmd = con.CreateCommand();
                cmd.CommandText = sql;
                var list = new System.Collections.Generic.List<string>();
                // GetString(0) needs text, so any query passed in must yield text in its first
                // column.
                using (var r = cmd.ExecuteReader()) while (r.Read()) list.Add(r.GetString(0));
                return list.ToArray();
            }
        }

        // Name and arrival time (HH:mm, device clock = this machine's zone) of each TimeSheet row, in report order.
        internal static string[] Rows(string folder) => Db(folder, "SELECT UserName || ' ' || strftime('%H:%M', WorkStart - 78319, 'unixepoch', 'localtime') FROM TimeSheet ORDER BY UserName, DateRow");

        // The same rows read back from the report: Сотрудник (B) and Приход (F) under the header.
        internal static string[] Sheet(Stream xlsx)
        {
            using (var wb = new XLWorkbook(xlsx))
            {
                var ws = wb.Worksheet(1);
                Assert.Equal("Сотрудник", ws.Cell("B1").GetString());
                var list = new System.Collections.Generic.List<string>();
                // Reading stops at the first empty B cell. Column F's text must be exactly HH:mm
                // to equal what Rows computes.
                for (int r = 2; !ws.Cell(r, 2).IsEmpty(); r++) list.Add(ws.Cell(r, 2).GetString() + " " + ws.Cell(r, 6).GetString());
                return list.ToArray();
            }
        }

        [Fact]
        public void ReportOfTodayIsSharedAndPreviewOpensIt()
        {
            using (var d = new Device())
            {
                // Two arrivals, workers 1 and 2, are made half a second apart, then the report for
                // menu item 1 1 is built and the test waits for it to be shared.
                var o = d.StepUntil("share:", Device.ToMain.Concat(new[] { "item listviewWorkers 3", "tap ButtonIN", "wait 500", "item listviewWorkers 4", "tap ButtonIN", "wait 500",
                    "tap ImageButtonSettingMenu", "tap MainNavigationMenu_GetReport", "item 1 1" }).ToArray());
                // Preview, menu item 1 5, must open a file, and that file must hold the same rows.
                o += d.StepUntil("open:", "tap ImageButtonSettingMenu", "tap MainNavigationMenu_PreviewReport", "item 1 5");
                var shared = Regex.Match(o, @"share: (\S+\.xlsx)").Groups[1].Value;
                var opened = Regex.Match(o, @"open: (\S+\.xlsx)").Groups[1].Value;
                // The shared report has to be inside the device folder, since it is read from
                // there next.
                Assert.StartsWith(d.Folder, shared);
                Assert.Equal(2, Rows(d.Folder).Length);
                Assert.StartsWith("Тестовый Сотрудник 1 ", Rows(d.Folder)[0]);
                using (var f = File.OpenRead(shared)) Assert.Equal(Rows(d.Folder), Sheet(f));
                using (var f = File.OpenRead(opened)) Assert.Equal(Rows(d.Folder), Sheet(f));
            }
        }

        [Fact]
        public void EmptyPeriodGivesNoRecordsToastAndAFailedWriteIsLogged()
        {
            using (var d = new Device())
            {
                // Menu item 1 7 picks a period with no rows, so only the toast appears and nothing
                // is shared.
                var o = d.StepUntil("toast: В заданном периоде не найдено ни одной записи",
                    Device.ToMain.Concat(new[] { "tap ImageButtonSettingMenu", "tap MainNavigationMenu_GetReport", "item 1 7" }).ToArray());
                Assert.DoesNotContain("share:", o);
                // a folder stands where today's report is written: the error is logged and the app goes on
                var today = DateTime.Today.ToString("dd.MM.yyyy");
                // A directory with exactly the file name of today's report makes writing that file
                // fail.
                Directory.CreateDirectory(Path.Combine(d.Folder, "sdcard/Pictures/WorkTime/WTR_kiosk_" + today + "-" + today + ".xlsx"));
                d.Step("item listviewWorkers 3", "tap ButtonIN", "wait 500", "tap ImageButtonSettingMenu", "tap MainNavigationMenu_GetReport", "item 1 1");
                d.LogUntil("Error report create (");
            }
        }
    }
}
