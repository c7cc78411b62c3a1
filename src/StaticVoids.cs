/*
 * Static helpers for a time-sheet app. ClearHistory trims the SQLite TimeSheet table on a
 * background thread, and SaveReport builds an Excel workbook from it in memory that SendEmail can
 * attach and send over SMTP. The methods share state only through App's static fields. InitParams
 * fills those fields from Android shared preferences, and SaveReport, ClearHistory and SendEmail
 * read them, so InitParams has to run before those three. SetDates only writes a date range into
 * App._FD and App._TD. The remaining helpers keep a capped text log in preferences, play sounds
 * and speech, probe the camera preview size and run PIN activation against a remote address; most
 * failures are swallowed, and SaveReport and SendEmail record theirs through SaveLog.
 */
using Android.Hardware;
using Android.Content.Res;
using Android.Media;
using Android.Content;
using Android.Support.V7.Preferences;
using ExcelEngine = Syncfusion.XlsIO.ExcelEngine;
using IApplication = Syncfusion.XlsIO.IApplication;
using System.Threading;
using Mono.Data.Sqlite;
using Plugin.Permissions.Abstractions;
using System.IO;
using Java.Text;
using Java.Util;
using MailKit.Net.Smtp;
using MimeKit;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using Syncfusion.XlsIO;
using ExcelVersion = Syncfusion.XlsIO.ExcelVersion;
using ExcelHAlign = Syncfusion.XlsIO.ExcelHAlign;
using ExcelVAlign = Syncfusion.XlsIO.ExcelVAlign;
using IExtendedFormat = Syncfusion.XlsIO.IExtendedFormat;
using Xamarin.Essentials;
using Syncfusion.Drawing;

namespace WorkTime
{
    /// <summary>
    /// Stateless apart from the App static fields it reads and writes; every member is static and
    /// callable from any thread, though UI work is pushed to the main thread by ShowToast.
    /// </summary>
    public static class StaticVoids
    {

        #region DB Data Actions

        /// <summary>
        /// Runs at most one trim at a time: if the thread kept in App._ThreadClearHistory is still
        /// alive the call returns at once and does nothing, otherwise a new thread is stored there
        /// and started.
        /// </summary>
        internal static void ClearHistory()
        {
            // Асинхронная процедура очистки истории в БД
            if (App._ThreadClearHistory != null && App._ThreadClearHistory.IsAlive)
                return;

            App._ThreadClearHistory = new System.Threading.Thread(delegate ()
            {
                try
                {
                    // A non-numeric KeepRowsCount aborts the trim entirely; a numeric value below
                    // 1000 is raised to 1000, so "500" still keeps the newest 1000 rows.
                    long _KeepRowsCount = 0;
                    bool _isCount = long.TryParse(App.KeepRowsCount, out _KeepRowsCount);
                    if (!_isCount) return;

                    if (_KeepRowsCount < 1000) _KeepRowsCount = 1000;

                    var _cs = string.Format("Data Source={0};Version=3;", App._fileBD.Path);
                    using (var _con = new SqliteConnection(_cs))
                    {
                        _con.Open();
                        using (var cmd = _con.CreateCommand())
                        {
                            // Keeps the rows with the highest _id values and deletes the rest, so
                            // _id order stands in for age; the limit is concatenated from a parsed
                            // long, so only digits reach the SQL text.
                            cmd.CommandText = "DELETE FROM TimeSheet WHERE _id NOT IN (SELECT _id FROM TimeSheet ORDER BY _id DESC LIMIT " + _KeepRowsCount.ToString() + ")";
                            cmd.ExecuteNonQuery();
                        }
                    }

                }
                catch (Exception) { }
            });

            App._ThreadClearHistory.Start();
        }

        #endregion

        #region Android

        /// <summary>
        /// Returns true only when the plugin reports Granted; any other status, or an exception
        /// from the check, yields false.
        /// </summary>
        public static async System.Threading.Tasks.Task<bool> HavePermission(Permission _Permission)
        {
            bool IsHave = false;

            try
            {
                var _inright = await Plugin.Permissions.CrossPermissions.Current.CheckPermissionStatusAsync(_Permission);
                if (_inright == Plugin.Permissions.Abstractions.PermissionStatus.Granted)
                {
                    IsHave = true;
                }
            }
            catch (Exception) { }

            return IsHave;

        }

        #endregion

        #region Excel

        /// <summary>
        /// Builds a one-sheet xlsx for rows whose DateRow falls in the given day range and returns
        /// it as a MemoryStream rewound to position 0; on any failure in the main block it logs the
        /// error and returns null. When ExcelProtect is true the sheet is protected with ExcelPass.
        /// </summary>
        internal static MemoryStream SaveReport(DateTime _FD, DateTime _TD, bool ExcelProtect, string ExcelPass = "wasde3dr87flk")
        {
            var _cs = string.Format("Data Source={0};Version=3;", App._fileBD.Path);

            SimpleDateFormat _timeFormat;
            if (App.WorkPeriod == "2")
            {
                _timeFormat = new SimpleDateFormat("dd.MM.yyyy HH:mm");
            }
            else
            {
                _timeFormat = new SimpleDateFormat("HH:mm");
            }

            _timeFormat.TimeZone = App.LocalTimeZone;

            using ExcelEngine excelEngine = new ExcelEngine();
            IApplication application = excelEngine.Excel;
            application.DefaultVersion = ExcelVersion.Excel2007;

            IWorkbook workbook = application.Workbooks.Create(1);
            IWorksheet worksheet = workbook.Worksheets[0];
            worksheet.Name = "Report";

            // RowNumber starts at -1 so the first read makes it 0, which writes the header;
            // lastrow = RowNumber + 2 puts the first data row on sheet row 2 under the header on
            // row 1.
            int RowNumber = -1;
            int lastrow = 0;

            // Photo cells keep the camera aspect ratio: with CamScale 720/1280 = 0.5625 the width
            // is 200 / 0.5625 = 355 px; PhotoSize "1" halves this to 177 x 100 and "3" doubles it
            // to 710 x 400.
            int PhotoHeight = 200;
            int PhotoWidth = (int)(PhotoHeight / App.CamScale);

            if (App.PhotoSize == "1")
            {
                PhotoWidth = (int)(PhotoWidth / 2.0);
                PhotoHeight = (int)(PhotoHeight / 2.0);
            }
            else if (App.PhotoSize == "3")
            {
                PhotoWidth = (int)(PhotoWidth * 2.0);
                PhotoHeight = (int)(PhotoHeight * 2.0);
            }

            try
            {
                // Формируем таблицу
                using (SqliteConnection _con = new SqliteConnection(_cs))
                {
                    _con.Open();
                    using (var cmd = _con.CreateCommand())
                    {
                        // DateRow is compared as text, so the bounds rely on the stored
                        // "yyyy-MM-dd HH:mm:ss" layout; both comparisons are strict, so a row
                        // stamped exactly 00:00:00 on the first day is left out. Rows come grouped
                        // by user, then in time order.
                        cmd.CommandText = "SELECT * FROM TimeSheet WHERE [DateRow] > @Start AND [DateRow] < @End ORDER BY [UserName] ASC, [DateRow] ASC";
                        cmd.Parameters.Add("@Start", System.Data.DbType.String).Value = _FD.ToString("yyyy-MM-dd") + " 00:00:00";
                        cmd.Parameters.Add("@End", System.Data.DbType.String).Value = _TD.ToString("yyyy-MM-dd") + " 23:59:59";
                        cmd.CommandType = System.Data.CommandType.Text;

                        // The reader is consumed row by row; each row writes one sheet row, and
                        // photo shapes are placed on that same row.
                        var rs = cmd.ExecuteReader();

                        while (rs.Read())
                        {
                            RowNumber++;
                            lastrow = RowNumber + 2;

                            if (RowNumber == 0)
                            {
                                worksheet.Range["A1"].Text = "Дата";
                                worksheet.Range["B1"].Text = "Сотрудник";
                                worksheet.Range["C1"].Text = "Код сотрудника";
                                worksheet.Range["D1"].Text = "IP адрес";
                                worksheet.Range["E1"].Text = "Имя устройства";

                                worksheet.Range["F1"].Text = "Приход";
                                worksheet.Range["G1"].Text = "Точное время";
                                worksheet.Range["H1"].Text = "Фото";

                                worksheet.Range["I1"].Text = "Уход";
                                worksheet.Range["J1"].Text = "Точное время";
                                worksheet.Range["K1"].Text = "Фото";

                                worksheet.Range["L1"].Text = "Продолжительность";

                                worksheet.Range["M1"].Text = "Взял";
                                worksheet.Range["N1"].Text = "Вернул";

                                worksheet.Range["O1"].Text = "GPS Приход";
                                worksheet.Range["P1"].Text = "GPS Уход";
                            }

                            // Rows with an empty DateRow get no date in column A; the rest of the
                            // row is still written.
                            if (rs["DateRow"].ToString() != "")
                                worksheet.Range["A" + lastrow.ToString()].Text = DateTime.Parse(rs["DateRow"].ToString()).ToString("dd.MM.yyyy");
                            worksheet.Range["B" + lastrow.ToString()].Text = rs["UserName"].ToString();
                            worksheet.Range["C" + lastrow.ToString()].Text = rs["Value1"].ToString();
                            worksheet.Range["D" + lastrow.ToString()].Text = rs["IP"].ToString();
                            worksheet.Range["E" + lastrow.ToString()].Text = rs["Host"].ToString();

                            // WorkStart and WorkEnd are read as seconds; a fixed 78319 is
                            // subtracted before scaling to milliseconds for a Java Date, which is
                            // then formatted in App.LocalTimeZone. The (long) cast expects an
                            // integer value; anything else throws to the outer catch and the whole
                            // report becomes null.
                            if (rs["WorkStart"].ToString() != "")
                                worksheet.Range["F" + lastrow.ToString()].Text = _timeFormat.Format(new Date(((long)rs["WorkStart"] - 78319L) * 1000));

                            if (rs["ExactTimeStart"].ToString() == "1")
                                worksheet.Range["G" + lastrow.ToString()].Text = "✓";
                            else
                                worksheet.Range["G" + lastrow.ToString()].Text = "";

                            // The duration formula is written only when an end time exists, so
                            // open shifts leave column L blank.
                            if (rs["WorkEnd"].ToString() != "")
                            {
                                worksheet.Range["I" + lastrow.ToString()].Text = _timeFormat.Format(new Date(((long)rs["WorkEnd"] - 78319L) * 1000));

                                // Column L holds end minus start for this row; it is later given
                                // the [h]:mm format so durations of 24 hours or more show full
                                // hours instead of wrapping.
                                worksheet.Range["L" + lastrow.ToString()].Formula = "=I" + lastrow.ToString() + "-F" + lastrow.ToString();
                            }

                            if (rs["ExactTimeEnd"].ToString() == "1")
                                worksheet.Range["J" + lastrow.ToString()].Text = "✓";
                            else
                                worksheet.Range["J" + lastrow.ToString()].Text = "";

                            worksheet.Range["M" + lastrow.ToString()].Text = rs["Value4"].ToString();
                            worksheet.Range["N" + lastrow.ToString()].Text = rs["Value5"].ToString();

                            // Гиперссылки на координаты GPS
                            IHyperLink _Link1 = worksheet.HyperLinks.Add(worksheet.Range["O" + lastrow.ToString()]);
                            // Both GPS links are added for every row, even when the stored value
                            // is empty; the raw value is appended as the maps search query and
                            // also shown as the cell text.
                            String _gpsStart = rs["Value2"].ToString();
                            _Link1.Type = Syncfusion.XlsIO.ExcelHyperLinkType.Url;
                            _Link1.Address = "https://www.google.com/maps/search/?api=1&query=" + _gpsStart;
                            _Link1.ScreenTip = "Открыть в Google Maps";
                            _Link1.TextToDisplay = _gpsStart;

                            IHyperLink _Link2 = worksheet.HyperLinks.Add(worksheet.Range["P" + lastrow.ToString()]);
                            String _gpsEnd = rs["Value3"].ToString();
                            _Link2.Type = Syncfusion.XlsIO.ExcelHyperLinkType.Url;
                            _Link2.Address = "https://www.google.com/maps/search/?api=1&query=" + _gpsEnd;
                            _Link2.ScreenTip = "Открыть в Google Maps";
                            _Link2.TextToDisplay = _gpsEnd;

                            // Фотографии
                            bool ispic1 = false;
                            // The two flags record whether a start photo (column H, index 8) and
                            // an end photo (column K, index 11) were placed; a NULL or non-blob
                            // value fails the byte[] cast and simply leaves its flag false.
                            bool ispic2 = false;

                            try
                            {
                                byte[] receivedBytes = (byte[])rs["PhotoStart"];
                                Stream imageStreamSource = new MemoryStream(receivedBytes);
                                IPictureShape Picshape1 = worksheet.Pictures.AddPicture(lastrow, 8, imageStreamSource);
                                Picshape1.Height = PhotoHeight;
                                Picshape1.Width = PhotoWidth;
                                // Row height follows the photo height only when at least one
                                // picture lands in the row.
                                worksheet.SetRowHeightInPixels(lastrow, PhotoHeight);
                                ispic1 = true;
                            }
                            catch
                            { }

                            try
                            {
                                byte[] receivedBytes = (byte[])rs["PhotoEnd"];
                                Stream imageStreamSource = new MemoryStream(receivedBytes);
                                IPictureShape Picshape1 = worksheet.Pictures.AddPicture(lastrow, 11, imageStreamSource);
                                Picshape1.Height = PhotoHeight;
                                Picshape1.Width = PhotoWidth;
                                worksheet.SetRowHeightInPixels(lastrow, PhotoHeight);
                                ispic2 = true;
                            }
                            catch
                            { }

                            // When just one photo exists, a white rectangle with a light-gray
                            // border fills the empty photo column, so both photo columns look
                            // alike.
                            if (ispic1 && !ispic2)
                                try
                                {
                                    IShape shape1 = worksheet.Shapes.AddAutoShapes(AutoShapeType.Rectangle, lastrow, 11, PhotoHeight, PhotoWidth);
                                    shape1.Height = PhotoHeight;
                                    shape1.Width = PhotoWidth;
                                    shape1.Line.ForeColor = Syncfusion.Drawing.Color.LightGray;
                                    shape1.Fill.BackColor = Syncfusion.Drawing.Color.White;
                                }
                                catch (Exception ex)
                                {
                                }

                            if (!ispic1 && ispic2)
                                try
                                {
                                    IShape shape1 = worksheet.Shapes.AddAutoShapes(AutoShapeType.Rectangle, lastrow, 8, PhotoHeight, PhotoWidth);
                                    shape1.Height = PhotoHeight;
                                    shape1.Width = PhotoWidth;
                                    shape1.Line.ForeColor = Syncfusion.Drawing.Color.LightGray;
                                    shape1.Fill.BackColor = Syncfusion.Drawing.Color.White;
                                }
                                catch (Exception ex)
                                {
                                }

                            // With no photos the two placeholder rectangles take the row's current
                            // height instead of PhotoHeight, so text-only rows are not stretched.
                            if (!ispic1 && !ispic2)
                                try
                                {
                                    IShape shape1 = worksheet.Shapes.AddAutoShapes(AutoShapeType.Rectangle, lastrow, 8, worksheet.GetRowHeightInPixels(lastrow), PhotoWidth);
                                    shape1.Height = worksheet.GetRowHeightInPixels(lastrow);
                                    shape1.Width = PhotoWidth;
                                    shape1.Line.ForeColor = Syncfusion.Drawing.Color.LightGray;
                                    shape1.Fill.BackColor = Syncfusion.Drawing.Color.White;

                                    shape1 = worksheet.Shapes.AddAutoShapes(AutoShapeType.Rectangle, lastrow, 11, worksheet.GetRowHeightInPixels(lastrow), PhotoWidth);
                                    shape1.Height = worksheet.GetRowHeightInPixels(lastrow);
                                    shape1.Width = PhotoWidth;
                                    shape1.Line.ForeColor = Syncfusion.Drawing.Color.LightGray;
                                    shape1.Fill.BackColor = Syncfusion.Drawing.Color.White;
                                }
                                catch (Exception ex)
                                {
                                }

                        }

                        // An extra pair of placeholders goes one row below the last data row; with
                        // no data rows lastrow stays 0, so they land on row 1 beside the header.
                        try
                        {
                            IShape shape1 = worksheet.Shapes.AddAutoShapes(AutoShapeType.Rectangle, lastrow + 1, 8, PhotoHeight, PhotoWidth);
                            shape1.Height = PhotoHeight;
                            shape1.Width = PhotoWidth;
                            shape1.Line.ForeColor = Syncfusion.Drawing.Color.LightGray;
                            shape1.Fill.BackColor = Syncfusion.Drawing.Color.White;

                            shape1 = worksheet.Shapes.AddAutoShapes(AutoShapeType.Rectangle, lastrow + 1, 11, PhotoHeight, PhotoWidth);
                            shape1.Height = PhotoHeight;
                            shape1.Width = PhotoWidth;
                            shape1.Line.ForeColor = Syncfusion.Drawing.Color.LightGray;
                            shape1.Fill.BackColor = Syncfusion.Drawing.Color.White;
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                }

                // Autofit runs first and the photo columns H and K are then forced to PhotoWidth;
                // reversing the order would let autofit override the photo widths.
                worksheet.UsedRange.AutofitColumns();

                worksheet.SetColumnWidthInPixels(8, PhotoWidth);
                worksheet.SetColumnWidthInPixels(11, PhotoWidth);

                // Стиль заголовка
                IStyle HeaderCellStyle = workbook.Styles.Add("HeaderStyle");
                HeaderCellStyle.BeginUpdate();
                HeaderCellStyle.Color = Syncfusion.Drawing.Color.Gray;
                HeaderCellStyle.Font.Bold = true;
                HeaderCellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                HeaderCellStyle.VerticalAlignment = ExcelVAlign.VAlignCenter;
                HeaderCellStyle.EndUpdate();

                IStyle BodyCellStyle = workbook.Styles.Add("BodyStyle");
                BodyCellStyle.BeginUpdate();
                BodyCellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                BodyCellStyle.VerticalAlignment = ExcelVAlign.VAlignCenter;
                BodyCellStyle.EndUpdate();

                // The body style covers the whole used range first, then the header row (Rows[0],
                // sheet row 1) is overridden with the bold gray header style.
                worksheet.UsedRange.CellStyle = BodyCellStyle;
                worksheet.Rows[0].CellStyle = HeaderCellStyle;

                if (App.WorkPeriod == "1")
                {
                    worksheet.Columns[5].NumberFormat = "hh:mm";
                    worksheet.Columns[8].NumberFormat = "hh:mm";
                }
                worksheet.Columns[11].NumberFormat = "[h]:mm";

                // The autofilter spans the whole used range, including the header row, which
                // provides the filter buttons.
                worksheet.AutoFilters.FilterRange = worksheet.UsedRange;
                IAutoFilter filter = worksheet.AutoFilters[0];

                // Freezing at Rows[1] (sheet row 2) keeps the header row visible while scrolling.
                worksheet.Rows[1].FreezePanes();

                if (ExcelProtect) worksheet.Protect(ExcelPass, ExcelSheetProtection.All);

                //Saving the workbook.
                MemoryStream ms = new MemoryStream();
                // SaveAs leaves the stream at its end; it is rewound so the caller reads from the
                // first byte.
                workbook.SaveAs(ms);
                ms.Position = 0;
                return ms;
            }
            catch (Exception ex)
            {
                // Logging is wrapped separately so a failure inside SaveLog cannot escape the
                // catch block; the method then falls through to return null.
                try
                {
                    SaveLog("Error report ms create (" + App.CurrentUser + "): " + ex.Message.Trim().Replace("\r\n", " "));
                }
                catch { }
            }

            return null;
        }

        #endregion

        #region Reports Time

        /// <summary>
        /// Sets App._FD and App._TD as whole days from Today: 1 is yesterday, 2 this week from
        /// Monday, 3 last Monday to Sunday, 4 this month to date, 5 all of last month, 6 a span
        /// wide enough to cover every record; 0 and any other value leave both at today.
        /// </summary>
        internal static void SetDates(int position)
        {
            App._FD = DateTime.Today;
            App._TD = DateTime.Today;

            try
            {
                if (position == 1)
                {
                    App._FD = DateTime.Today.AddDays(-1);
                    App._TD = DateTime.Today.AddDays(-1);
                }

                if (position == 2)
                {
                    // (DayOfWeek + 6) % 7 counts days since Monday: Wednesday gives (3 + 6) % 7 =
                    // 2 and Sunday gives 6, so the range always starts on a Monday.
                    App._FD = DateTime.Today.AddDays(-(((int)DateTime.Today.DayOfWeek + 6) % 7));
                    App._TD = DateTime.Today;
                }

                if (position == 3)
                {
                    // On a Wednesday this is today - 9 (last Monday) to today - 3 (last Sunday).
                    App._FD = DateTime.Today.AddDays(-(((int)DateTime.Today.DayOfWeek + 6) % 7 + 7));
                    App._TD = DateTime.Today.AddDays(-(((int)DateTime.Today.DayOfWeek + 6) % 7 + 1));
                }

                if (position == 4)
                {
                    // Subtracting Day - 1 lands on the 1st: on the 15th it steps back 14 days.
                    App._FD = DateTime.Today.AddDays(-(DateTime.Today.Day - 1));
                    App._TD = DateTime.Today;
                }

                if (position == 5)
                {
                    // Today.AddDays(-Day) is the last day of the previous month, and its Day is
                    // that month's length; on 15 March of a non-leap year, 15 + 28 - 1 = 42 days
                    // back gives 1 February, and _TD is 28 February.
                    int dayoflastmonth = DateTime.Today.Day + (DateTime.Today.AddDays(-DateTime.Today.Day)).Day - 1;
                    App._FD = DateTime.Today.AddDays(-dayoflastmonth);
                    App._TD = DateTime.Today.AddDays(-DateTime.Today.Day);
                }

                if (position == 6)
                {
                    // Plus and minus 1000 years stays within DateTime's range for current dates
                    // and includes every stored row.
                    App._FD = DateTime.Today.AddYears(-1000);
                    App._TD = DateTime.Today.AddYears(1000);
                }
            }
            catch { }
        }
        #endregion

        #region Send email

        internal static void InitIp()
        {

            try
            {
                App.CurrentIP = "";

                App.IpAddresses = Dns.GetHostAddresses(Dns.GetHostName());
                if (App.IpAddresses != null)
                {
                    foreach (IPAddress ip in App.IpAddresses)
                    {
                        App.CurrentIP = App.CurrentIP + ip.ToString() + ",";
                    }
                    // Removes only the trailing comma added by the loop, so an empty result is
                    // never trimmed.
                    if (App.CurrentIP != "")
                    {
                        App.CurrentIP = App.CurrentIP.Substring(0, App.CurrentIP.Length - 1);
                    }
                }
                else
                {
                    App.CurrentIP = "";
                }

            }
            catch
            {
                App.CurrentIP = "";
            }
        }

        /// <summary>
        /// Sends one plain-text message from App.SourceEmail to toEmail, optionally with an xlsx
        /// attachment and a reply reference; every failure, including an unparsable address or
        /// port, is caught and written to the log instead of being thrown.
        /// </summary>
        internal static void SendEmail(MemoryStream _ms, string MessageIdReplay, string toEmail, string subject, string body, string filename)
        {
            try
            {
                // The stream is rewound because it may already have been read or written;
                // otherwise the attachment would start mid-stream or be empty.
                if (_ms != null)
                    _ms.Position = 0;

                var message = new MimeMessage();
                message.From.Add(MailboxAddress.Parse(App.SourceEmail));
                message.To.Add(MailboxAddress.Parse(toEmail));
                message.Subject = subject;

                var bodyBuilder = new BodyBuilder();
                bodyBuilder.HtmlBody = "";
                bodyBuilder.TextBody = body;
               
                // A null stream sends the message without an attachment; filename is then ignored.
                if(_ms!=null)
                    bodyBuilder.Attachments.Add(filename, _ms, new ContentType("application", "vnd.openxmlformats-officedocument.spreadsheetml.sheet"));
                
                message.Body = bodyBuilder.ToMessageBody();
                
                // Setting In-Reply-To lets the mail client thread the answer under the message
                // whose id was passed in.
                if (!string.IsNullOrEmpty(MessageIdReplay))
                    message.InReplyTo = MessageIdReplay;

                using (var client = new SmtpClient())
                {
                    // The connection uses SSL from the first byte on App.SmtpPort, which is parsed
                    // here, so a non-numeric port throws and is logged.
                    client.Connect(App.SmtpServer, int.Parse(App.SmtpPort), MailKit.Security.SecureSocketOptions.SslOnConnect);
                    client.Authenticate(App.SourceEmail, App.SourceEmailPass);

                    client.Send(message);
                    client.Disconnect(true);
                }
            }
            catch (Exception ex)
            {
                // The log entry names the recipient and server:port so failed sends can be traced.
                SaveLog("Error sending email (" + toEmail + " " + App.SmtpServer + ":" + App.SmtpPort + "): " + ex.Message.Trim().Replace("\r\n", " "));
            }
        }

        #endregion

        #region IO

        /// <summary>
        /// Loads every setting from the default shared preferences into App's static fields,
        /// falling back to defaults, then writes most of them back so the defaults become stored
        /// values on first run. CamWidth, CamHeight and LogText are read but not written back here;
        /// GetCamRes and SaveLog persist those.
        /// </summary>
        internal static void InitParams()
        {
            ISharedPreferences prefs = Android.Support.V7.Preferences.PreferenceManager.GetDefaultSharedPreferences(App.MainActivity);
            ISharedPreferencesEditor editor = prefs.Edit();

            App.WebServerEnable = prefs.GetBoolean("WebServerEnable", false);
            App.EmailEnable = prefs.GetBoolean("EmailEnable", false);

            App.SourceEmail = prefs.GetString("SourceEmail", "");
            App.SourceEmailPass = prefs.GetString("SourceEmailPass", "");
            App.SmtpServer = prefs.GetString("SmtpServer", "");
            App.SmtpPort = prefs.GetString("SmtpPort", "456");
            App.ImapServer = prefs.GetString("ImapServer", "");
            App.ImapPort = prefs.GetString("ImapPort", "993");
            App.SslEnable = prefs.GetBoolean("SslEnable", true);
            App.AllowEmails = prefs.GetString("AllowEmails", "");

            string[] _emails = App.AllowEmails.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);

            App.RemoteEmails.Clear();
            if (App.SourceEmail != "") App.RemoteEmails.Add(App.SourceEmail.ToLower().Replace(" ", "").Trim());

            for (int i = 0; i < _emails.Length; i++)
            {
                App.RemoteEmails.Add(_emails[i].ToLower().Replace(" ", "").Trim());
            }

            App.FTPEnable = prefs.GetBoolean("FTPEnable", false);
            App.FTPaddress = prefs.GetString("FTPaddress", "");
            App.FTPuser = prefs.GetString("FTPuser", "");
            App.FTPpassword = prefs.GetString("FTPpassword", "");
            App.WTServerEnable = prefs.GetBoolean("WTServerEnable", false);
            App.WTaddress = prefs.GetString("WTaddress", "");

            App.WorkPeriod = prefs.GetString("WorkPeriod", "1");

            App.CameraEnable = prefs.GetBoolean("CameraEnable", false);
            App.GetPhoto = prefs.GetBoolean("GetPhoto", false);
            App.UseBackCamera = prefs.GetBoolean("UseBackCamera", false);
            App.DenyRegisterWithoutPhoto = prefs.GetBoolean("DenyRegisterWithoutPhoto", false);

            App.SoundEnable = prefs.GetBoolean("SoundEnable", true);

            // Spoken templates are normalized to the @Name, @Name1, @Name2 and @Name3
            // placeholders; the replacements run in order, so "@ name 2" becomes "@Name 2" and
            // then "@Name2".
            App.INVoice = prefs.GetString("INVoice", "").Replace("@ Name", "@Name").Replace("@ name", "@Name").Replace("@name", "@Name").Replace("@Name 1", "@Name1").Replace("@Name 1", "@Name1").Replace("@Name 2", "@Name2").Replace("@Name 3", "@Name3");
            App.OUTVoice = prefs.GetString("OUTVoice", "").Replace("@ Name", "@Name").Replace("@ name", "@Name").Replace("@name", "@Name").Replace("@Name 1", "@Name1").Replace("@Name 1", "@Name1").Replace("@Name 2", "@Name2").Replace("@Name 3", "@Name3");

            App.GPSEnable = prefs.GetBoolean("GPSEnable", false);
            App.DenyRegisterWithoutGPS = prefs.GetBoolean("DenyRegisterWithoutGPS", false);

            App.PrefPassword = prefs.GetString("PrefPassword", "");
            App.WebPassword = prefs.GetString("WebPassword", "").Trim();
            App.KeepRowsCount = prefs.GetString("KeepRowsCount", "100000");

            App.DeviceName = prefs.GetString("DeviceName", App.CurrentHost);
            App.PhotoSize = prefs.GetString("PhotoSize", "1");
            App.CamWidth = prefs.GetInt("CamWidth", 1280);
            App.CamHeight = prefs.GetInt("CamHeight", 720);
            // CamScale is height over width (720 / 1280 = 0.5625 by default) and sets the photo
            // width in SaveReport.
            App.CamScale = (double)App.CamHeight / (double)App.CamWidth;
            // A random id from 1000 to 9998 is drawn only when none is stored; it is written back
            // below, so later runs keep the same value.
            App.RNDID = prefs.GetInt("RNDID", new System.Random().Next(1000, 9999));
            App.LogText = prefs.GetString("LogText", "");

            App.NewDayFileFTP = prefs.GetBoolean("NewDayFileFTP", true);

            App.NFCEnable = prefs.GetBoolean("NFCEnable", false);
            App.DenyManualRegister = prefs.GetBoolean("DenyManualRegister", false);

            App.KioskMode = prefs.GetBoolean("KioskMode", false);
            App.DontShowPhoto = prefs.GetBoolean("DontShowPhoto", false);
            App.DontShowCamera = prefs.GetBoolean("DontShowCamera", false);
            App.FTPXMLFormat = prefs.GetBoolean("FTPXMLFormat", false);
            App.ManualEnable = prefs.GetBoolean("ManualEnable", true);

            App.ScannerEnable = prefs.GetBoolean("ScannerEnable", false);

            // Apply writes the editor asynchronously, so the stored values may land after this
            // method returns; the App fields are already set by then.
            editor.PutBoolean("CameraEnable", App.CameraEnable);
            editor.PutBoolean("GetPhoto", App.GetPhoto);
            editor.PutBoolean("UseBackCamera", App.UseBackCamera);
            editor.PutBoolean("DenyRegisterWithoutPhoto", App.DenyRegisterWithoutPhoto);

            editor.PutBoolean("WebServerEnable", App.WebServerEnable);
            editor.PutBoolean("EmailEnable", App.EmailEnable);

            editor.PutString("SourceEmail", App.SourceEmail);
            editor.PutString("SourceEmailPass", App.SourceEmailPass);
            editor.PutString("SmtpServer", App.SmtpServer);
            editor.PutString("SmtpPort", App.SmtpPort);
            editor.PutString("ImapServer", App.ImapServer);
            editor.PutString("ImapPort", App.ImapPort);
            editor.PutBoolean("SslEnable", App.SslEnable);
            editor.PutString("AllowEmails", App.AllowEmails);

            editor.PutBoolean("FTPEnable", App.FTPEnable);
            editor.PutString("FTPaddress", App.FTPaddress);
            editor.PutString("FTPuser", App.FTPuser);
            editor.PutString("FTPpassword", App.FTPpassword);
            editor.PutBoolean("WTServerEnable", App.WTServerEnable);
            editor.PutString("WTaddress", App.WTaddress);

            editor.PutString("WorkPeriod", App.WorkPeriod);
            editor.PutBoolean("SoundEnable", App.SoundEnable);
            editor.PutString("INVoice", App.INVoice);
            editor.PutString("OUTVoice", App.OUTVoice);

            editor.PutBoolean("GPSEnable", App.GPSEnable);
            editor.PutBoolean("DenyRegisterWithoutGPS", App.DenyRegisterWithoutGPS);

            editor.PutString("PrefPassword", App.PrefPassword);
            editor.PutString("WebPassword", App.WebPassword);
            editor.PutString("KeepRowsCount", App.KeepRowsCount);

            editor.PutString("DeviceName", App.DeviceName);
            editor.PutString("PhotoSize", App.PhotoSize);
            editor.PutInt("RNDID", App.RNDID);
            editor.PutBoolean("NewDayFileFTP", App.NewDayFileFTP);

            editor.PutBoolean("NFCEnable", App.NFCEnable);
            editor.PutBoolean("DenyManualRegister", App.DenyManualRegister);

            editor.PutBoolean("KioskMode", App.KioskMode);
            editor.PutBoolean("DontShowPhoto", App.DontShowPhoto);
            editor.PutBoolean("DontShowCamera", App.DontShowCamera);
            editor.PutBoolean("FTPXMLFormat", App.FTPXMLFormat);
            editor.PutBoolean("ManualEnable", App.ManualEnable);

            editor.PutBoolean("ScannerEnable", App.ScannerEnable);
            editor.Apply();
        }

        /// <summary>
        /// Appends a timestamped entry followed by a blank line to App.LogText and persists the
        /// whole log under "LogText"; every exception is swallowed, so logging never throws to the
        /// caller.
        /// </summary>
        public static void SaveLog(string _text)
        {
            try
            {
                App.LogText = App.LogText + String.Format("{0:dd.MM.yyyy HH:mm}", DateTime.Now) + " " + _text.Trim() + "\r\n\r\n";

                ISharedPreferences prefs = Android.Support.V7.Preferences.PreferenceManager.GetDefaultSharedPreferences(App.MainActivity);
                ISharedPreferencesEditor editor = prefs.Edit();

                // Keeps only the last 1,000,000 characters, so the oldest text is dropped first,
                // possibly mid-entry.
                if (App.LogText.Length > 1000000)
                {
                    App.LogText = App.LogText.Substring(App.LogText.Length - 1000000);
                }

                editor.PutString("LogText", App.LogText);

                editor.Apply();

            }
            catch
            { }
        }

        #endregion

        #region Player

        /// <summary>
        /// Awaits the Xamarin.Essentials speech call, so the task finishes when speaking ends.
        /// </summary>
        public static async System.Threading.Tasks.Task SpeakTextNow(string _text)
        {
            await TextToSpeech.SpeakAsync(_text);
        }


        /// <summary>
        /// Keeps a single player in App._MediaPlayer: the previous one is released before a new one
        /// plays the named asset, and every error is swallowed.
        /// </summary>
        public static void PlaySoundAsync(string filename)
        {
            try
            {
                if (App._MediaPlayer != null)
                    App._MediaPlayer.Release();

                App._MediaPlayer = new Android.Media.MediaPlayer();

                AssetFileDescriptor afd = App.MainActivity.Assets.OpenFd(filename);
                // The asset is addressed by descriptor, offset and length because packaged assets
                // sit inside the app package rather than as standalone files.
                App._MediaPlayer.SetDataSource(afd.FileDescriptor, afd.StartOffset, afd.Length);
                afd.Close();
                // Prepare blocks the calling thread until the player is ready; playback then
                // continues after Start returns.
                App._MediaPlayer.Prepare();
                App._MediaPlayer.Start();
            }
            catch
            {
            }
        }

        #endregion

        #region Camera

        /// <summary>
        /// Finds the largest preview size above 1280x720 for the front or back camera, stores it in
        /// App.CamWidth, CamHeight and CamScale, and persists the width and height. If the camera
        /// cannot be opened, the method fails silently, leaving the 1280x720 baseline in App and
        /// nothing persisted.
        /// </summary>
        public static void GetCamRes(Context _context, bool _front = true)
        {
            try
            {
                App.CamWidth = 1280;
                App.CamHeight = 720;
                App.CamScale = (double)App.CamHeight / (double)App.CamWidth;

                int frontCameraId = 0;
                int backCameraId = 0;

                Camera cam = null;

                Camera.CameraInfo info = new Camera.CameraInfo();

                int numCams = Camera.NumberOfCameras;

                // The last camera of each facing wins; if no camera faces the requested way its id
                // stays 0.
                for (int camNo = 0; camNo < numCams; camNo++)
                {
                    Camera.GetCameraInfo(camNo, info);
                    if (info.Facing == Android.Hardware.CameraFacing.Front)
                    {
                        frontCameraId = camNo;
                    }
                    if (info.Facing == Android.Hardware.CameraFacing.Back)
                    {
                        backCameraId = camNo;
                    }
                }

                if (_front)
                    cam = Android.Hardware.Camera.Open(frontCameraId);
                else
                    cam = Android.Hardware.Camera.Open(backCameraId);

                // The camera is opened only to read its parameters and is released at once, so the
                // device is not held.
                Camera.Parameters param = cam.GetParameters();
                cam.Release();
                IList<Camera.Size> pss = param.SupportedPreviewSizes;
                if (pss != null)
                {
                    foreach (Camera.Size s in pss)
                    {
                        // A size replaces the current one only when both sides are larger, so the
                        // result depends on list order: after taking 1920x1080, a later 1600x1200
                        // is skipped because 1600 is not wider.
                        if (s.Height > App.CamHeight && s.Width > App.CamWidth)
                        {
                            App.CamWidth = s.Width;
                            App.CamHeight = s.Height;
                            App.CamScale = (double)App.CamHeight / (double)App.CamWidth;
                        }
                    }
                }

				// Сохранение размеров разрешенных камеры на устройстве

                ISharedPreferences prefs = Android.Support.V7.Preferences.PreferenceManager.GetDefaultSharedPreferences(_context);
                // Only width and height are stored; CamScale is recomputed from them by
                // InitParams.
                ISharedPreferencesEditor editor = prefs.Edit();

                editor.PutInt("CamWidth", App.CamWidth);
                editor.PutInt("CamHeight", App.CamHeight);

                editor.Apply();

            }
            catch (Exception ex)
            {
            }
        }

        #endregion

        #region Activate
        /// <summary>
        /// Sends the device id and encoded PIN to App.ActAdr and maps the text reply to a toast:
        /// known error codes show their reason, and "OK" plus the separator and an identifier
        /// stores that identifier under "Identifier" and sets App.UCount. Any other reply ends with
        /// no message, and exceptions show the connection-error toast.
        /// </summary>
        public static void ActPC(string _pin)
        {
            try
            {
                // An empty PIN makes no request at all.
                if (_pin == "") return;

                WebClient wc = new WebClient();
                wc.Proxy = WebRequest.DefaultWebProxy;

                // DownloadString blocks until the server answers, so this method should run off
                // the UI thread; ShowToast handles the switch back.
                string _result = wc.DownloadString(App.ActAdr + App.DeviceID + "&pin=" + GetEncPN(_pin));

                if (_result == "errorNoPin" || _result == "dsajnkdsankjdnjkaskjduyyy838hxj8nfkvnktgr")
                {
                    ShowToast("Недействительный PIN код!");
                    return;
                }
                if (_result == "errorReserved")
                {
                    ShowToast("Данный PIN код не зарезервирован!");
                    return;
                }
                if (_result == "errorCount")
                {
                    ShowToast("Данный PIN код был активирован на разных устройствах 3 раза и больше не действует!");
                    return;
                }
                if (_result == "errorDate")
                {
                    ShowToast("С прошлой активации данного PIN на другом устройстве прошло менее месяца!");
                    return;
                }
                if (_result.Substring(0, 7) == "errorBD")
                {
                    ShowToast("Ошибка на стороне сервера активации, попробуйте позже.");
                    return;
                }

                // A success reply must split into exactly two parts on "#;#-#!", with "OK" first;
                // any other shape is silently ignored.
                string[] _items = _result.Split(new string[] { "#;#-#!" }, StringSplitOptions.None);
                if (_items.Length == 2)
                {
                    if (_items[0] == "OK")
                    {
                        ISharedPreferences prefs = Android.Support.V7.Preferences.PreferenceManager.GetDefaultSharedPreferences(App.MainActivity);
                        ISharedPreferencesEditor editor = prefs.Edit();

                        editor.PutString("Identifier", _items[1]);

                        editor.Apply();
                        App.UCount = issearchok(_items[1]);

                        // Tier 0 means 10 employees, 1 means 25, 2 means 50 and 3 means unlimited;
                        // the trailing "10" only covers values outside 0 to 3.
                        string msg = App.UCount == 0 ? "10" : App.UCount == 1 ? "25" : App.UCount == 2 ? "50" : (App.UCount == 3 ? "без ограничений" : "10");
                        ShowToast("Приложнеие успешно активировано на " + msg + " сотрудников(+предметы)");
                        return;
                    }

                }
            }
            catch (Exception ex)
            {
                ShowToast("Ошибка соединения с сервером активации, проверьте, что на данном устройстве есть интернет.");
            }
        }

        /// <summary>
        /// XORs each UTF-8 byte of the PIN with 90 and Base64-encodes the result: "1" is 0x31 ^
        /// 0x5A = 0x6B, giving "aw==".
        /// </summary>
        public static string GetEncPN(string pn)
        {
            byte[] _bytes = System.Text.Encoding.UTF8.GetBytes(pn);
            for (int i = 0; i < _bytes.Length; i++)
            {
                _bytes[i] ^= 90;
            }
            return Convert.ToBase64String(_bytes);
        }

        // Функции для обработки автоматически актовированных приложений
        private static void ShowToast(string _text)
        {
            // Toasts must be shown on the UI thread, so the call is queued there and may run after
            // this method returns.
            App.MainActivity.RunOnUiThread(() =>
            {
                Android.Widget.Toast.MakeText(App.MainActivity, _text, Android.Widget.ToastLength.Long).Show();
            });
        }

        /// <summary>
        /// Checks the stored identifier against encId of DeviceID + "__1", "__2" and "__3" in that
        /// order and returns the first matching suffix, or 0 if none match; only the identifier is
        /// trimmed, and encId yields lowercase hex, so an uppercase identifier never matches.
        /// </summary>
        public static int issearchok(String _id)
        {
            for (int i = 1; i < 4; i++)
            {
                if (encId(App.DeviceID + "__" + i.ToString()) == _id.Trim())
                {
                    return i;
                }
            }
            return 0;
        }

        /// <summary>
        /// Applies the same XOR-and-Base64 step as GetEncPN, then MD5-hashes that text and returns
        /// the digest as 32 lowercase hex characters.
        /// </summary>
        private static String encId(String devid)
        {
            byte[] _bytes = System.Text.Encoding.UTF8.GetBytes(devid);
            for (int i = 0; i < _bytes.Length; i++)
            {
                _bytes[i] ^= 90;
            }

            String encPin =  Convert.ToBase64String(_bytes);

            // The provider is created per call and passed to createhs to compute the hash.
            var md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();

            byte[] hash = createhs(md5, encPin);

            StringBuilder sb = new StringBuilder();
            foreach (byte data in hash)
            {
                sb.AppendFormat("{0:x2}", data);
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Base64 output contains only ASCII characters, so the ASCII encoding here loses nothing
        /// before hashing.
        /// </summary>
        private static byte[] createhs(System.Security.Cryptography.MD5CryptoServiceProvider md5, String encPin)
        {
            return md5.ComputeHash(System.Text.Encoding.ASCII.GetBytes(encPin));
        }

        #endregion
    }
}
