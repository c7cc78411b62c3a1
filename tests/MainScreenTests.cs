/*
 * These tests drive the app's main screen through the scripted device and check each outcome
 * twice: in the device's text output and directly in its SQLite TimeSheet table. Sql opens the
 * database under the device folder anew on every call, so it sees whatever the app has committed
 * by then. Row uses Sql to plant TimeSheet rows with hand-made times, which lets tests create
 * history older than a live tap could. Tests that plant rows call Main first, so the app has
 * created the database before Row writes to it, then continue with Run.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Mono.Data.Sqlite;
using Xunit;

namespace WorkTime.Tests
{
    public class MainScreenTests
    {
        /// <summary>
        /// The trailing space lets W + 1 form the full name of sample worker 1, the same way the
        /// app lists it.
        /// </summary>
        const string W = "Тестовый Сотрудник ";

        /// <summary>
        /// ExecuteScalar returns the first column of the first row, or null when there is none.
        /// SQLite integers come back as long, which is why the counts are compared with 1L.
        /// </summary>
        static object Sql(Device d, string sql, params object[] args)
        {
            using (var c = new SqliteConnection("Data Source=" + Path.Combine(d.Folder, "WorkTime", "WorkTime.db")))
            using (var cmd = c.CreateCommand())
            {
                c.Open();
                cmd.CommandText = sql;
                // Parameters are named by position, so the SQL must use @p0 for args[0], @p1 for
                // args[1] and so on. A DBNull.Value argument binds SQL NULL.
                for (int i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("@p" + i, args[i]);
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Takes whole seconds since the Unix epoch of the UTC time, with the fraction cut off by
        /// the cast, then adds the fixed offset. For example, 1970-01-01 00:00:10 UTC gives 10 +
        /// 78319 = 78329. ReportTests.Rows subtracts the same offset to turn WorkStart back into a
        /// clock time.
        /// </summary>
        static long Stamp(DateTime t) => (long)(t.ToUniversalTime() - new DateTime(1970, 1, 1)).TotalSeconds + 78319; // as the app stores times

        /// <summary>
        /// DateRow is written as local text to the second, while WorkStart gets the stamp. end is
        /// passed through unchanged: a stamp closes the shift, and DBNull.Value leaves it open.
        /// Every planted row belongs to worker 1.
        /// </summary>
        static void Row(Device d, DateTime start, object end) =>
            Sql(d, "INSERT INTO TimeSheet (DateRow, UserName, WorkStart, WorkEnd) VALUES (@p0, @p1, @p2, @p3)", start.ToString("yyyy-MM-dd HH:mm:ss"), W + 1, Stamp(start), end);

        [Fact]
        public void SelectingWorkerRegistersArrivalAndDeparture()
        {
            using var d = new Device();
            // The arrival greeting uses the @Name1 placeholder, and the asserts expect the
            // worker's name in its place. Row 3 of the workers list is worker 1, who then gets an
            // arrival and a departure.
            var o = d.Main("tap nav_prefer", "pref SoundSets", "pref INVoice Привет @Name1", "back", "back",
                "item listviewWorkers 3", "tap ButtonIN", "tap ButtonOUT", "screen");
            Assert.Contains("speak: Привет Тестовый", o);
            Assert.Contains("sound: beep1.mp3", o); // no voice text for departure
            Assert.Matches(@"3: 3 \| " + W + @"1 \| \d\d:\d\d \| \d\d:\d\d \*", o);
            Assert.Matches(@"1: Приход: \d\d:\d\d\s+2: Уход: \d\d:\d\d\s", o);
            // Exactly one row for worker 1 is dated today. Value1 holds the code 10001, IP is not
            // empty, and Value2 is '0,0' because GPS was never enabled. The two ExactTime columns
            // are 0, and the end is not before the start.
            Assert.Equal(1L, Sql(d, "SELECT COUNT(*) FROM TimeSheet WHERE UserName = @p0 AND Value1 = '10001' AND DateRow LIKE @p1 AND IP <> '' " +
                "AND Value2 = '0,0' AND ExactTimeStart = 0 AND ExactTimeEnd = 0 AND WorkEnd >= WorkStart", W + 1, DateTime.Now.ToString("yyyy-MM-dd") + " %"));
        }

        [Fact]
        public void ItemIsTakenAndReturnedOnSomeonesBehalf()
        {
            using var d = new Device();
            // Waits keep clear of the 5-second repeat guard (from the screen's start, then from the last registration).
            var o = d.Main("wait 4000", "item listviewWorkers 1", "tap ButtonIN", "choose 2", "button positive",
                "wait 5000", "tap ButtonOUT", "choose 1", "button positive", "screen");
            // Registering an item asks who takes or returns it. Choice 2 is worker 3 for the issue
            // and choice 1 is worker 2 for the return, as the history lines show.
            Assert.Contains("dialog: Кто берёт или возвращает «Тестовый Предмет 1»?", o);
            Assert.Matches(@"1: Выдача " + W + @"3: \d\d:\d\d\s+2: Возврат " + W + @"2: \d\d:\d\d\s", o);
            // The item's single row keeps the taker in Value4 and the returner in Value5.
            Assert.Equal(W + 3 + W + 2, Sql(d, "SELECT Value4 || Value5 FROM TimeSheet WHERE UserName = 'Тестовый Предмет 1'"));
        }

        [Fact]
        public void TypedCodeOrNameRegistersAndSearchFilters()
        {
            using var d = new Device();
            const string T = "type EditTextSearchUser ", E = "enter EditTextSearchUser";
            // 10001 registers worker 1 by code, and the lowercased name of worker 2 registers
            // worker 2 by name. Typing 3 and pressing the search button filters the list instead
            // of registering. Both recorded rows must have an empty WorkEnd, since each is an
            // arrival.
            var o = d.Main(T + 10001, E, T + 10001, E, T + W.ToLower() + 2, E, T + 99999, E, T + 3, "tap ButtonSearch", "screen", "tap ButtonClearSearch", "screen");
            // The repeat of 10001 within 5 s and the unknown code record nothing.
            Assert.Equal(W + "1," + W + "2,", Sql(d, "SELECT group_concat(UserName || ',' || IFNULL(WorkEnd, ''), '') FROM TimeSheet"));
            // The filter "3" leaves one row, worker 3.
            Assert.Matches(@"listviewWorkers ListView \(1 rows\)\s+1: 1 \| " + W + @"3\s", o);
            // Only the dump after the clear button counts: the field must be empty and all 5 rows
            // must be back.
            var last = o.Substring(o.LastIndexOf("activity:"));
            Assert.Contains("EditTextSearchUser EditText \"\"", last);
            Assert.Contains("listviewWorkers ListView (5 rows)", last);
        }

        [Fact]
        public void OnlyARecordUnderAMinuteOldIsDeleted()
        {
            // The row's time is kept to the minute, so start early in one.
            while (DateTime.Now.Second > 40) System.Threading.Thread.Sleep(1000);
            using var d = new Device();
            d.Main();
            // A shift that closed three minutes ago fills history rows 1 and 2 before any tap.
            var old = DateTime.Now.AddMinutes(-3);
            Row(d, old, Stamp(old));
            var o = d.Run("item listviewWorkers 3", "holditem listviewHistory 2", "tap ButtonIN", "holditem listviewHistory 3", "button positive",
                "tap ButtonIN", "tap ButtonOUT", "holditem listviewHistory 4", "button positive", "screen");
            // Splitting on the dialog title gives one more piece than there are dialogs, so 3
            // means exactly two confirmations. They come for the fresh arrival and the fresh
            // departure; the three-minute-old departure in row 2 asks nothing.
            Assert.Equal(3, o.Split(new[] { "dialog: Внимание!" }, StringSplitOptions.None).Length);
            Assert.Matches(@"listviewHistory ListView \(3 rows\)\s+1: Приход.*\s+2: Уход.*\s+3: Приход", o);
            // The old row stays; the fresh arrival was deleted, the next one's departure cleared.
            Assert.Equal("1:0,3:1", Sql(d, "SELECT group_concat(_id || ':' || (WorkEnd IS NULL)) FROM TimeSheet WHERE Value3 IS NULL"));
        }

        [Fact]
        public void HistoryCleanupKeepsTheNewestRows()
        {
            using var d = new Device();
            d.Main();
            // The recursive CTE yields 1 to 1005, so 1005 bare rows for worker 1 are inserted into
            // the empty table.
            Sql(d, "WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 1005) INSERT INTO TimeSheet (DateRow, UserName) SELECT @p0, @p1 FROM n",
                "2020-01-01 09:00:00", W + 1);
            // Setting the keep count to 1002 starts the cleanup, and the wait gives it time to
            // finish.
            d.Run("tap nav_prefer", "pref DeviceSets", "pref KeepRowsCount 1002", "back", "back", "wait 500");
            Assert.Equal(1002L, Sql(d, "SELECT COUNT(*) FROM TimeSheet"));
            // With 1002 rows left and id 1005 still present, the three lowest ids are the ones
            // removed.
            Assert.Equal(1005L, Sql(d, "SELECT MAX(_id) FROM TimeSheet"));
        }

        [Fact]
        public void NoRegistrationWithoutGpsFixWhenRequired()
        {
            using var d = new Device();
            // With a fix required, the first tap comes before any position and must fail. After
            // the fix, the second tap records the coordinates.
            var o = d.Main("tap nav_prefer", "pref GPSSets", "pref GPSEnable", "pref DenyRegisterWithoutGPS", "back", "back",
                "item listviewWorkers 3", "tap ButtonIN", "gps 55.75 37.62", "wait 300", "tap ButtonIN");
            Assert.Contains("toast: Ошибка получения GPS координат, попробуйте снова", o);
            Assert.Contains("sound: error.mp3", o);
            // Only the second tap wrote a row, with the coordinates in Value2.
            Assert.Equal("55.75,37.62", Sql(d, "SELECT group_concat(Value2) FROM TimeSheet"));
        }

        [Fact]
        public void PhotoIsTakenFromTheCamera()
        {
            using var d = new Device();
            // The folder may not exist yet, and the image has to be saved into it before the
            // device starts.
            Directory.CreateDirectory(d.Folder);
            var img = Path.Combine(d.Folder, "red.png");
            // A plain red 640x480 frame, so the stored photo can be recognised by colour alone.
            using (var b = new Bitmap(640, 480)) { using (var g = Graphics.FromImage(b)) g.Clear(Color.Red); b.Save(img); }
            d.Step(Device.ToMain.Concat(new[] { "tap nav_prefer", "pref CameraSets", "pref GetPhoto", "pref DenyRegisterWithoutPhoto", "back", "back",
                "camera " + img, "item listviewWorkers 3", "tap ButtonIN" }).ToArray());
            // The condition is passed as a lambda so it can be checked again while the photo is
            // still being written.
            Assert.True(Device.Until(() => Sql(d, "SELECT PhotoStart FROM TimeSheet") is byte[]));
            using (var p = new Bitmap(new MemoryStream((byte[])Sql(d, "SELECT PhotoStart FROM TimeSheet"))))
            {
                var c = p.GetPixel(p.Width / 2, p.Height / 2);
                // The bounds leave room for the stored photo not to match the source pixels
                // exactly; the centre only has to be mostly red.
                Assert.True(c.R > 200 && c.G < 80 && c.B < 80, c.ToString());
            }
            // no frame in time (the camera is taken away) cancels the departure; once it is back, the next try has its photo
            var grants = Path.Combine(d.Folder, "permissions.txt");
            // The original grants text is kept so it can be written back unchanged once the
            // departure has failed.
            var granted = File.ReadAllText(grants);
            File.WriteAllText(grants, granted.Replace("android.permission.CAMERA", ""));
            d.StepUntil("toast: Ошибка получения снимка, попробуйте снова", "tap ButtonOUT");
            File.WriteAllText(grants, granted);
            d.Step("tap ButtonOUT");
            Assert.True(Device.Until(() => Sql(d, "SELECT PhotoEnd FROM TimeSheet") is byte[]));
        }

        [Fact]
        public void ManualModeOffLeavesButtonsDisabled()
        {
            using var d = new Device();
            // ManualEnable is toggled from its default. Afterwards the tap on ButtonIN is
            // rejected, ButtonOUT is disabled and the search field is gone.
            var o = d.Main("tap nav_prefer", "pref RegistrationSets", "pref ManualEnable", "back", "back", "item listviewWorkers 3", "tap ButtonIN", "screen");
            Assert.Contains("error: ButtonIN is disabled", o);
            var last = o.Substring(o.LastIndexOf("activity:"));
            Assert.Contains("ButtonOUT Button \"Уход\" disabled", last);
            Assert.DoesNotContain("EditTextSearchUser", last);
            Assert.Equal(0L, Sql(d, "SELECT COUNT(*) FROM TimeSheet"));
        }

        [Fact]
        public void ShiftAcrossMidnightIsClosedInWorkPeriodTwo()
        {
            using var d = new Device();
            d.Main();
            // Two hours before today's midnight is 22:00 yesterday, so the planted open shift
            // spans midnight.
            var start = DateTime.Today.AddHours(-2);
            Row(d, start, DBNull.Value);
            var o = d.Run("item listviewWorkers 3", "screen", "tap nav_prefer", "pref RegistrationSets", "pref WorkPeriod 2", "back", "back",
                "item listviewWorkers 3", "tap ButtonOUT", "screen");
            // Period "1": yesterday's open shift is not today's, so the next step is an arrival.
            Assert.Contains("ButtonIN Button \"Приход\"\n", o);
            // This is from the first dump, taken under the default period: yesterday's row is not
            // part of today's history.
            Assert.Contains("listviewHistory ListView (0 rows)", o);
            // After WorkPeriod 2, the departure closes yesterday's row, and both lines show full
            // dates, with the arrival at 22:00.
            Assert.Matches(@"1: Приход: " + start.ToString("dd.MM.yyyy") + @" 22:00\s+2: Уход: \d\d\.\d\d\.\d{4} \d\d:\d\d", o);
            Assert.Equal(1L, Sql(d, "SELECT COUNT(*) FROM TimeSheet WHERE WorkEnd > WorkStart"));
        }
    }
}
