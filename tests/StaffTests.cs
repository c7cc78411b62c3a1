/*
 * These tests cover the staff list editor: single and bulk adds, editing, deleting, saving and
 * cancelling. They also cover the ten-row limit without activation, import from a picked file or
 * the exported one, and export. Rows holds three import lines using both separators, ',' and ';'.
 * The "[П]" prefix makes a line an item for issue and return. File writes bytes into the device
 * folder and returns the path. After keeps output from the last occurrence of a mark, so asserts
 * see only the final state.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace WorkTime.Tests
{
    public class StaffTests
    {
        const string Rows = "Петров Пётр Сергеевич,1001\n[П]Перфоратор Макита,2002\nСидорова Анна Ивановна;3003\n";
        const string Limit = "Достигнуто ограничение количества записей";

        /// <summary>
        /// The name hides System.IO.File inside this class, hence the fully qualified call below.
        /// </summary>
        static string File(Device d, string name, byte[] data)
        {
            Directory.CreateDirectory(d.Folder);
            var p = Path.Combine(d.Folder, name);
            System.IO.File.WriteAllBytes(p, data);
            return p;
        }

        /// <summary>
        /// If the mark is missing, LastIndexOf gives -1 and Substring throws, failing the test.
        /// </summary>
        static string After(string o, string mark) => o.Substring(o.LastIndexOf(mark));

        [Fact]
        public void EditSaveAndCancel()
        {
            using (var d = new Device())
            {
                // A sample worker's row, 3 after the adds, is selected and rewritten with a new
                // name. Row 1 is then deleted twice. After saving, an extra row is added and
                // deleted, and an edit runs with nothing selected before Cancel.
                var o = d.Main("tap nav_settings", "type editTextUserName Иванов Иван,777", "tap buttonAddRow",
                    "type EditTextListUsers [П]Дрель,555\\nПетров,888", "tap buttonAddRow",
                    "item SettingslistView 3", "screen", "type editTextUserName Сидоров,10001", "tap buttonEditRow",
                    "item SettingslistView 1", "tap buttonDeleteRow", "tap buttonDeleteRow", "tap buttonSaveUser", "screen",
                    "tap nav_settings", "type editTextUserName Лишний", "tap buttonAddRow", "item SettingslistView 8", "tap buttonDeleteRow",
                    "type editTextUserName Другой", "tap buttonEditRow", "screen", "tap buttonCancelUser", "screen");
                // Selecting a row puts its name and code into the edit field, separated by a
                // comma.
                Assert.Contains("editTextUserName EditText \"Тестовый Сотрудник 1,10001\"", o);
                Assert.Contains("toast: Список сохранён", o);
                // a second Delete and an Edit after the selected row is gone change nothing
                Assert.DoesNotContain("error: Index was out of range", o);
                // 5 samples + 3 added − 1 deleted = 7. The extra row was added and removed, and
                // the second delete and the late edit changed nothing.
                Assert.Contains("SettingslistView ListView (7 rows)", After(o, "Другой"));
                var main = After(o, "activity: MainActivity");
                Assert.StartsWith("activity: MainActivity \"Главная\"", main);
                Assert.Contains("1: 1 | Дрель | Предмет (выдача и возврат)", main);
                Assert.Contains("2: 2 | Тестовый Предмет 2", main);
                Assert.Contains("4: 4 | Петров", main);
                Assert.Contains("5: 5 | Сидоров", main);
                Assert.DoesNotContain("Тестовый Предмет 1", main);
                Assert.DoesNotContain("Тестовый Сотрудник 1", main);
                Assert.DoesNotContain("Лишний", main);
            }
        }

        [Fact]
        public void NoMoreThanTenWithoutActivation()
        {
            using (var d = new Device())
            {
                // 5 sample rows + 6: a bulk add passes the check made before it; saving 11 is refused,
                // adding at 11 and at 10 is refused, saving 10 goes through.
                var o = d.Main("tap nav_settings", "type EditTextListUsers А1,1\\nА2,2\\nА3,3\\nА4,4\\nА5,5\\nА6,6", "tap buttonAddRow",
                    "tap buttonSaveUser", "screen", "button positive", "type editTextUserName Б,9", "tap buttonAddRow", "screen", "button positive",
                    "item SettingslistView 1", "tap buttonDeleteRow", "tap buttonAddRow", "screen", "button positive", "tap buttonSaveUser", "screen");
                Assert.Equal(3, Regex.Matches(o, Limit).Count);
                Assert.Contains("toast: Список сохранён", o);
                var main = After(o, "activity: MainActivity \"Главная\"");
                // Ten rows are saved: the 5 samples plus all six bulk rows, ending with А6. Б was
                // never added.
                Assert.Contains("listviewWorkers ListView (10 rows)", main);
                Assert.Contains("| А6", main);
                Assert.DoesNotContain("| Б", main);
            }
        }

        [Fact]
        public void ImportPickedWindows1251File()
        {
            using (var d = new Device())
            {
                var f = File(d, "cp.txt", Encoding.GetEncoding(1251).GetBytes(Rows));
                var o = d.Main("tap nav_settings", "tap buttonLoadUsers", "pick " + f, "tap buttonAddRow", "screen");
                Assert.Contains("pick file:", o);
                // The five sample rows come first, so the three imported lines become rows 6 to 8.
                // The ';' separator and the item prefix are both understood.
                Assert.Contains("7: 7 | Перфоратор Макита | 2002 | Предмет (выдача и возврат)", o);
                Assert.Contains("8: 8 | Сидорова Анна Ивановна | 3003", o);
            }
        }

        [Fact]
        public void ImportBranches()
        {
            using (var d = new Device())
            {
                var u8 = File(d, "u8.txt", Encoding.UTF8.GetBytes(Rows));
                // One byte over 5,000,000, the file that must be refused with the open error.
                var big = File(d, "big.txt", Enumerable.Repeat((byte)'a', 5000001).ToArray());
                var o = d.Main("tap nav_settings", "type EditTextListUsers Х,1", "tap buttonLoadUsers", "pick none", "screen",
                    "tap buttonLoadUsers", "pick " + big, "screen", "tap buttonLoadUsers", "pick " + u8, "screen");
                // A cancelled pick and the oversized file both leave the typed text in place,
                // hence two identical dumps.
                Assert.Equal(2, Regex.Matches(o, "EditTextListUsers EditText \"Х,1\"").Count);
                Assert.Contains("toast: Ошибка открытия файла", o);
                Assert.Contains("EditTextListUsers EditText \"Петров Пётр Сергеевич,1001\\n[П]Перфоратор Макита,2002\\n", o);
            }
        }

        [Fact]
        public void ExportWritesWhatImportReads()
        {
            using (var d = new Device())
            {
                // After export, loading reads userlist.txt back without a picker. Deleting row 1
                // first shows that the reloaded item comes from the file.
                var o = d.Main("tap nav_settings", "tap buttonSaveUsers", "item SettingslistView 1", "tap buttonDeleteRow", "tap buttonLoadUsers", "tap buttonAddRow", "screen");
                Assert.Contains("toast: Список сохранён в файл userlist.txt", o);
                Assert.DoesNotContain("pick file:", o);
                // Four rows remain after the delete, so the reloaded first line becomes row 5.
                Assert.Contains("5: 5 | Тестовый Предмет 1 | 20001 | Предмет (выдача и возврат)", o);
                var lines = System.IO.File.ReadAllLines(Path.Combine(d.Folder, "sdcard/Pictures/WorkTime/userlist.txt"));
                Assert.Equal("[П]Тестовый Предмет 1;20001", lines[0]);
                // Export writes one line per row in list order, using ';' and keeping the item
                // prefix; index 4 is the fifth and last sample.
                Assert.Equal("Тестовый Сотрудник 3;10003", lines[4]);
            }
        }

        [Fact]
        public void EmptyListIsNeitherSavedNorExported()
        {
            using (var d = new Device())
            {
                // Each repeated entry carries two steps separated by a newline. Five rounds remove
                // all five sample rows before saving and exporting.
                var o = d.Main(new[] { "tap nav_settings" }.Concat(Enumerable.Repeat("item SettingslistView 1\ntap buttonDeleteRow", 5))
                    .Concat(new[] { "tap buttonSaveUsers", "tap buttonSaveUser", "screen" }).ToArray());
                Assert.Contains("toast: Список пуст, сохранять в файл нечего", o);
                Assert.Contains("toast: Список пуст, добавьте хотя бы одну запись", o);
                Assert.Contains("SettingslistView ListView (0 rows)", o);
            }
        }
    }
}
