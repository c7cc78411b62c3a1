/*
 * Serves the TimeSheet report over HTTP from one background loop. StartServer creates the shared
 * App._HttpListener once and starts it; on its first call it also stays in a loop that hands each
 * request to Answer. Answer checks the query in a fixed order (dates present, password, date
 * format) and replies with the form page, an error text or the report. MakeReport reads the report
 * straight from the SQLite file and DataTableToXML turns it into XML. MakeReport reads the
 * WithPhoto flag, so a caller must set that flag before calling it.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Mono.Data.Sqlite;

namespace WorkTime
{
    // Report web server on port 43731: without dates it gives a form, with dates the TimeSheet
    // rows of that period as XML (the same report FTPSender uploads).
    public static class HttpServer
    {
        // When true the photos go into the report (base64), otherwise they are left out.
        public static bool WithPhoto = false;

        /// <summary>
        /// Guarded by _lock. It becomes true once a thread enters the serving loop, so later calls
        /// to StartServer only restart the listener and then return instead of running a second
        /// loop.
        /// </summary>
        static bool _serving = false;
        static readonly object _lock = new object();

        public static void StartServer()
        {
            lock (_lock)
            {
                try
                {
                    // The listener is created once and kept, so stopping and starting it again
                    // reuses the same object and the same prefix, which covers any host name on
                    // port 43731.
                    if (App._HttpListener == null) { App._HttpListener = new HttpListener(); App._HttpListener.Prefixes.Add("http://*:43731/"); }
                    if (!App._HttpListener.IsListening) App._HttpListener.Start();
                }
                catch (Exception ex) { StaticVoids.SaveLog("Error start web server: " + ex.Message.Trim().Replace("\r\n", " ")); }
                // One loop serves the listener; a second call only starts the listener again.
                if (_serving) return;
                _serving = true;
            }
            // The settings switch stops and starts the listener itself, so the loop waits while
            // it is stopped instead of ending.
            while (true)
            {
                try
                {
                    // While the listener is null or stopped, the loop polls every 500 ms rather
                    // than ending, so serving resumes as soon as the listener is started again.
                    if (App._HttpListener == null || !App._HttpListener.IsListening) { Thread.Sleep(500); continue; }
                    Answer(App._HttpListener.GetContext());
                }
                catch (Exception ex)
                {
                    // Stopping the listener makes a pending GetContext throw. That exception, and
                    // thread aborts, are not logged, because the listener is then no longer
                    // listening.
                    if (App._HttpListener != null && App._HttpListener.IsListening && !(ex is ThreadAbortException)) StaticVoids.SaveLog("Error web server: " + ex.Message.Trim().Replace("\r\n", " "));
                }
            }
        }

        static void Answer(HttpListenerContext context)
        {
            var q = context.Request.QueryString;
            string from = q["from"], to = q["to"];
            // Only a query with neither from nor to gets the form. If either is present, the
            // password is checked first. A missing from or to is then read as "", fails the date
            // parse and gives 400.
            if (from == null && to == null)
                Send(context, 200, "text/html", FormPage());
            else if (App.WebPassword != "" && (q["password"] ?? "").Trim() != App.WebPassword)
                Send(context, 403, "text/plain", "Доступ запрещен: неверный пароль.");
            else if (!DateTime.TryParseExact((from ?? "").Trim(), "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime start)
                || !DateTime.TryParseExact((to ?? "").Trim(), "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime end))
                Send(context, 400, "text/plain", "Неверный формат даты, нужен дд.мм.гггг.");
            else
            {
                WithPhoto = false; // the page offers no photos; FTPSender sets it for its own report
                Send(context, 200, "text/xml", DataTableToXML(MakeReport(start, end)));
            }
        }

        static string FormPage()
        {
            string today = DateTime.Today.ToString("dd.MM.yyyy");
            return "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Регистратор рабочего времени</title></head><body>"
                + "<h3>Отчет регистратора «" + WebUtility.HtmlEncode(App.DeviceName) + "»</h3><form method=\"get\">"
                + "<p>С <input name=\"from\" value=\"" + today + "\"> по <input name=\"to\" value=\"" + today + "\"> (дд.мм.гггг)</p>"
                + (App.WebPassword != "" ? "<p>Пароль <input type=\"password\" name=\"password\"></p>" : "")
                + "<p><input type=\"submit\" value=\"Получить отчет\"></p></form></body></html>";
        }

        static void Send(HttpListenerContext context, int code, string type, string text)
        {
            byte[] buffer = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = code;
            context.Response.ContentType = type + "; charset=utf-8";
            // The content length is the UTF-8 byte count, not the character count. For example,
            // the Cyrillic word "Доступ" is 6 characters but 12 bytes.
            context.Response.ContentLength64 = buffer.Length;
            context.Response.OutputStream.Write(buffer, 0, buffer.Length);
            context.Response.OutputStream.Close();
        }

        // TimeSheet rows of the period, with the same bounds as StaticVoids.SaveReport.
        public static DataTable MakeReport(DateTime start, DateTime end)
        {
            DataTable table = new DataTable("TimeSheet");
            try
            {
                using (var con = new SqliteConnection(string.Format("Data Source={0};Version=3;", App._fileBD.Path)))
                {
                    con.Open();
                    using (var cmd = con.CreateCommand())
                    {
                        // Both bounds are strict and are passed as text. From 01.02.2024 to
                        // 03.02.2024 gives @Start '2024-02-01 00:00:00' and @End '2024-02-03
                        // 23:59:59'.
                        cmd.CommandText = "SELECT * FROM TimeSheet WHERE [DateRow] > @Start AND [DateRow] < @End ORDER BY [UserName] ASC, [DateRow] ASC";
                        cmd.Parameters.Add("@Start", DbType.String).Value = start.ToString("yyyy-MM-dd") + " 00:00:00";
                        cmd.Parameters.Add("@End", DbType.String).Value = end.ToString("yyyy-MM-dd") + " 23:59:59";
                        using (var rs = cmd.ExecuteReader()) { table.Load(rs); }
                    }
                }

                // WriteXml writes the photos' bytes as base64.
                if (!WithPhoto)
                    foreach (string name in new[] { "PhotoStart", "PhotoEnd" })
                        if (table.Columns.Contains(name)) table.Columns.Remove(name);
            }
            catch (Exception ex) { StaticVoids.SaveLog("Error make report xml: " + ex.Message.Trim().Replace("\r\n", " ")); }
            // After a failure the error is only logged and the table is returned with whatever it
            // holds, so Answer still sends it with status 200.
            return table;
        }

        public static string DataTableToXML(DataTable table)
        {
            using (StringWriter writer = new StringWriter())
            {
                table.WriteXml(writer, XmlWriteMode.IgnoreSchema);
                return writer.ToString();
            }
        }
    }
}
