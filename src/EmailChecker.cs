/*
 * Polls an IMAP inbox and answers report requests sent by e-mail. StartImapClient connects with
 * the App settings, runs CheckEmail once, then pings the server every five seconds and reruns
 * CheckEmail when the message count changes. A failure drops the connection, is logged, and is
 * followed by a new attempt after five minutes. CheckEmail reads unseen messages from the day
 * before to the day after now, last result first, and marks each as seen. ParseSubject turns each
 * subject into a date range in the shared static fields, and only the first qualifying message in
 * a pass gets a reply.
 */
using MailKit;
using MailKit.Net.Imap;
using MimeKit;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xamarin.Essentials;

namespace WorkTime
{
    public static class EmailChecker
    {
        /// <summary>
        /// Static state shared by CheckEmail and ParseSubject: ParseSubject writes the two dates,
        /// and CheckEmail sets toEmail and resets all three at the start of each pass.
        /// </summary>
        public static string toEmail = "";
        public static DateTime startDate;
        public static DateTime endDate;
        /// <summary>
        /// Raised by the inbox CountChanged handler and cleared by the polling loop after it reruns
        /// CheckEmail.
        /// </summary>
        public static bool newMessage = false;
        internal static void StartEmailChecker()
        {
            StartImapClient();
        }

        internal static void StartImapClient()
        {
            // The outer loop never exits; each failure disposes the current client through the
            // using block, and a reconnect follows after the sleep in the catch.
            while (true)
            try
            {
                using (var client = new ImapClient())
                {
                    client.Timeout = 30000;
                    // ImapPort is parsed on every attempt, so a non-numeric port throws and is
                    // logged and retried every five minutes.
                    client.Connect(App.ImapServer, int.Parse(App.ImapPort), App.SslEnable ? MailKit.Security.SecureSocketOptions.SslOnConnect : MailKit.Security.SecureSocketOptions.None);
                    client.Authenticate(App.SourceEmail, App.SourceEmailPass);
                    IMailFolder inbox = client.Inbox;
                    inbox.Open(FolderAccess.ReadWrite);
                    // Checks once right after opening, so requests that arrived while disconnected
                    // are handled before any count change.
                    CheckEmail(inbox);
                    // The handler only raises the flag; the checking itself happens in the polling
                    // loop on this thread.
                    inbox.CountChanged += (s1, arg1) =>
                    {
                        newMessage = true;
                    };
                    while (true)
                    {
                        Thread.Sleep(5000);
                        // NoOp keeps the connection alive and lets the server report new messages,
                        // which is what raises CountChanged.
                        client.NoOp();
                        if (newMessage)
                        {
                            CheckEmail(inbox);
                            newMessage = false;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Thread aborts are not logged, but the five-minute wait still applies to them.
                if (!e.Message.Trim().ToLower().Contains("Thread was being aborted".ToLower()))
                {
                    try
                    {
                        StaticVoids.SaveLog("Error start IMAP client (" + App.SourceEmail + " " + App.ImapServer + ":" + App.ImapPort + " SSL:" + App.SslEnable.ToString() + "): " + e.Message.Trim().Replace("\r\n", " "));
                    }
                    catch
                    {
                    }

                }
                // 300000 ms is five minutes between reconnect attempts.
                Thread.Sleep(300000);
            }
        }

        internal static void CheckEmail(IMailFolder inbox)
        {
            try
            {

                // Reset so a range or recipient from the previous pass does not carry into this
                // one.
                startDate = DateTime.MinValue;
                endDate = DateTime.MinValue;
                toEmail = "";

                string fromEmail = "";

                // The window runs from one day before now to one day after, limited to messages
                // not yet flagged as seen.
                MailKit.Search.SearchQuery query = MailKit.Search.SearchQuery.DeliveredAfter(DateTime.Now.AddDays(-1))
                     .And(MailKit.Search.SearchQuery.DeliveredBefore(DateTime.Now.AddDays(1)))
                     .And(MailKit.Search.SearchQuery.NotSeen);

                var items = inbox.Search(query);
                List<MailKit.UniqueId> itemsReversed = new List<UniqueId>(items);
                // Reversed so the last UID returned by the search is handled first, and it is that
                // message the firstMessage rule answers.
                itemsReversed.Reverse();
                bool firstMessage = true;
                foreach (var uid in itemsReversed)
                {

                    var message = inbox.GetMessage(uid);
                    // fromEmail ends as the last sender address. toEmail is set only when a sender
                    // is in App.RemoteEmails and is not cleared per message, so once set it stays
                    // for later messages in the pass.
                    foreach (var from in message.From.Mailboxes)
                    {
                        fromEmail = from.Address;
                        if (App.RemoteEmails.Contains(from.Address.ToLower()))
                        {
                            toEmail = from.Address.ToLower();
                        }
                    }
                    bool goodSubject = ParseSubject(message.Subject);

                    // Every processed message is marked seen, whether or not it gets a reply, so
                    // the NotSeen search skips it next time.
                    inbox.AddFlags(uid, MessageFlags.Seen, true);

                    if (toEmail != "")
                    {
                        // An allowed sender with a parsable subject gets the report for the parsed
                        // range; firstMessage limits replies to one per pass.
                        if (goodSubject && firstMessage)
                        {
                            MemoryStream stream = StaticVoids.SaveReport(startDate, endDate, false, "REPORT_PASSWORD");
                            string title = "Регистартор рабочего времени (" + App.DeviceName + "), отчет за период: " + startDate.ToString("dd.MM.yyyy") + "-" + endDate.ToString("dd.MM.yyyy");
                            string text = "Отчет во вложении.";
                            string name = "WTR_" + string.Format("{0:dd.MM.yyyy}", startDate) + "-" + string.Format("{0:dd.MM.yyyy}", endDate) + ".xlsx";
                            string messageID = message.MessageId;
                            // A null stream from SaveReport means no records in the range; the
                            // mail is still sent, with text saying so.
                            if (stream == null)
                            {
                                text = "В заданном периоде не найдено ни одной записи.";
                            }
                            StaticVoids.SendEmail(stream, messageID, toEmail, title, text, name);
                            firstMessage = false;
                        }
                        else if (firstMessage)
                        {
                            // An allowed sender whose subject did not parse gets a reply listing
                            // the accepted forms, a date range or a single date.
                            string title = "Регистартор рабочего времени (" + App.DeviceName + "), неправильный формат периода";
                            string text = "В теме письма должен быть указан период, или дата в одном из следующих форматов: \r\n15.01.2020-21.02.2020\r\n17.01.2020\r\nВ первом случае, прийдет отчет за период, во втором отчет за день. Кроме периода, или даты в теме письма больше ничего не должно быть.";
                            string name = "NoData.xlsx";
                            string messageID = message.MessageId;
                            StaticVoids.SendEmail(null, messageID, toEmail, title, text, name);
                            firstMessage = false;
                        }

                    }
                    else if (goodSubject && firstMessage)
                    {
                        // An unknown sender with a valid subject gets a notice, sent to fromEmail,
                        // that the address must be allowed in the settings; an unknown sender with
                        // an invalid subject gets no reply.
                        string title = "Регистартор рабочего времени (" + App.DeviceName + "), у вас нет прав на просмотр отчета";
                        string text = "Для получения отчетов, необходимо добавить адрес " + fromEmail + " в разрешенные адреса, в параметрах регистратора.";
                        string name = "NoData.xlsx";
                        string messageID = message.MessageId;
                        StaticVoids.SendEmail(null, messageID, fromEmail, title, text, name);
                        firstMessage = false;
                    }
                }
            }
            catch (Exception e)
            {
                try
                {
                    // Any exception ends the pass here, and the remaining messages stay unseen
                    // until the next check.
                    StaticVoids.SaveLog("Error sending email (from:" + App.SourceEmail + " to:" + toEmail + " " + App.SmtpServer + ":" + App.SmtpPort + " SSL:" + App.SslEnable.ToString() + "): " + e.Message.Trim().Replace("\r\n", " "));
                }
                catch
                {
                }
            }
        }
        internal static bool ParseSubject(string subject)
        {
            // Removes reply and forward prefixes case-insensitively; the bare "re" and "fw"
            // replacements also remove those letters anywhere in the subject.
            subject = (subject ?? "").ToLower().Replace("re:", "").Replace("fw:", "").Replace("re", "").Replace("fw", "");
            // Splits on hyphens: one part is read as a single date, two parts as a range, and any
            // other count returns false.
            string[] items = subject.Split(new string[] { "-" }, StringSplitOptions.RemoveEmptyEntries);
            if (items.Length == 1)
            {
                // Spaces are dropped and commas become dots, so "15, 01, 2020" becomes
                // "15.01.2020".
                string sDate = items[0].Replace(" ", "").Replace(",", ".").Trim();
                int day = 0;
                bool isDay = int.TryParse(sDate, out day);
                // A bare day number from 1 to 31 becomes day and current month: "5" in March
                // becomes "5.03", which TryParse reads with the current year and the current
                // culture's date order.
                if (isDay && day > 0 && day < 32)
                {
                    sDate = day.ToString() + "." + DateTime.Now.Month.ToString("00");
                }
                // TryParse writes straight into the shared startDate; on success endDate copies
                // it, giving a one-day range.
                bool goodDate = DateTime.TryParse(sDate, out startDate);

                if (goodDate)
                {
                    endDate = startDate;
                    return true;
                }
                else
                {
                    // Both fields go back to MinValue so a failed parse leaves no partial range.
                    startDate = DateTime.MinValue;
                    endDate = DateTime.MinValue;
                }
            }
            else if (items.Length == 2)
            {
                string sDateFrom = items[0].Replace(" ", "").Replace(",", ".").Trim();
                string sDateTo = items[1].Replace(" ", "").Replace(",", ".").Trim();
                int day = 0;
                bool isDay = int.TryParse(sDateFrom, out day);
                if (isDay && day > 0 && day < 32)
                {
                    sDateFrom = day.ToString() + "." + DateTime.Now.Month.ToString("00");
                }
                day = 0;
                isDay = int.TryParse(sDateTo, out day);
                if (isDay && day > 0 && day < 32)
                {
                    sDateTo = day.ToString() + "." + DateTime.Now.Month.ToString("00");
                }

                // Both ends are parsed, but their order is not checked, so a start after the end
                // is passed on as it is.
                bool goodDateFrom = DateTime.TryParse(sDateFrom, out startDate);
                bool goodDateTo = DateTime.TryParse(sDateTo, out endDate);
                if (goodDateTo && goodDateFrom)
                {
                    return true;
                }
                else
                {
                    startDate = DateTime.MinValue;
                    endDate = DateTime.MinValue;
                }
            }

            return false;
        }

        internal static void Inbox_CountChanged(object sender, EventArgs e)
        {

        }
        internal static bool isGoodPeriod(string subject)
        {
            return false;
        }
    }


}
