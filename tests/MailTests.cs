/*
 * Runs a device with mail enabled against local SMTP (port 465) and IMAP (port 993) servers over
 * TLS. The static constructor starts the mail servers once for the class. The instance constructor
 * empties all three inboxes, so message numbers start at 1 in every test. Send posts a message
 * from a user to the device's mailbox, and Mail polls a user's inbox for a reply. Tests either
 * send and collect mail in Device.Meanwhile, while the scripted run is still going before "quit",
 * or act between Step calls.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using ClosedXML.Excel;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MimeKit;
using Xunit;

namespace WorkTime.Tests
{
    /// <summary>Mail through the local servers of stubs/mail-server.sh: app@localhost is the device's mailbox,
    /// boss@localhost an allowed requester, guest@localhost a sender not allowed.</summary>
    public class MailTests
    {
        /// <summary>
        /// Opens the settings, enables mail, fills in the account and servers, and allows only
        /// boss@localhost, so guest gets the refusal.
        /// </summary>
        static readonly string[] Settings = { "tap nav_prefer", "pref EmailEnable", "pref EmailSets", "pref SourceEmail app@localhost",
            "pref SourceEmailPass apppass", "pref SmtpServer localhost", "pref SmtpPort 465", "pref ImapServer localhost", "pref AllowEmails boss@localhost" };
        /// <summary>
        /// The toast that the check button shows on failure.
        /// </summary>
        const string Failed = "toast: Ошибка отправки и получения письма!";

        /// <summary>
        /// Runs once per class with a ten-minute limit; a failure here fails every test of the
        /// class.
        /// </summary>
        static MailTests()
        {
            var script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/mail-server.sh");
            using (var p = Process.Start(new ProcessStartInfo("bash", script) { UseShellExecute = false }))
                if (!p.WaitForExit(600000) || p.ExitCode != 0) throw new Exception("mail-server.sh failed");
        }

        public MailTests()
        {
            // Marks every message Deleted, then expunges it. The Count check skips empty inboxes,
            // and the 0 only satisfies Imap's result type.
            foreach (var u in new[] { "app", "boss", "guest" })
                Imap(u, f => { if (f.Count > 0) { f.AddFlags(Enumerable.Range(0, f.Count).ToList(), MessageFlags.Deleted, true); f.Expunge(); } return 0; });
        }

        /// <summary>
        /// Opens a new connection for each call, logging in as user@localhost with password
        /// user+"pass". The folder is only usable inside f, since the client is disposed when f
        /// returns.
        /// </summary>
        static T Imap<T>(string user, Func<IMailFolder, T> f)
        {
            using (var c = new ImapClient())
            {
                c.Connect("localhost", 993, true);
                c.Authenticate(user + "@localhost", user + "pass");
                c.Inbox.Open(FolderAccess.ReadWrite);
                return f(c.Inbox);
            }
        }

        static void Send(string user, string subject)
        {
            var m = new MimeMessage { Body = new TextPart("plain") { Text = "" } };
            // A null subject removes the header entirely, giving the device a message with no
            // subject.
            if (subject != null) m.Subject = subject; else m.Headers.Remove(HeaderId.Subject);
            m.From.Add(MailboxAddress.Parse(user + "@localhost"));
            m.To.Add(MailboxAddress.Parse("app@localhost"));
            using (var c = new SmtpClient())
            {
                c.Connect("localhost", 465, true);
                c.Authenticate(user + "@localhost", user + "pass");
                c.Send(m);
            }
        }

        /// <summary>The n-th message of the user's inbox, waiting for it to arrive; null if it does not.</summary>
        static MimeMessage Mail(string user, int n)
        {
            // Polls every 300 ms for up to 40 seconds. n counts from 1, so the index is n - 1.
            for (var t = DateTime.Now.AddSeconds(40); DateTime.Now < t; Thread.Sleep(300))
            {
                var m = Imap(user, f => f.Count >= n ? f.GetMessage(n - 1) : null);
                if (m != null) return m;
            }
            return null;
        }

        [Fact]
        public void RequestByMailGetsTheReport()
        {
            using (var d = new Device())
            {
                var today = DateTime.Today.ToString("dd.MM.yyyy");
                MimeMessage r = null;
                // Runs while the device is still up after the commands, so the device sees the
                // request and the reply can be awaited before "quit".
                d.Meanwhile = () => { Send("boss", today); r = Mail("boss", 1); };
                // The worker is registered before mail is enabled, so today's report holds that
                // worker.
                d.Main(new[] { "item listviewWorkers 3", "tap ButtonIN" }.Concat(Settings).Concat(new[] { "tap nav_home" }).ToArray());
                Assert.NotNull(r);
                Assert.EndsWith("), отчет за период: " + today + "-" + today, r.Subject);
                Assert.Equal("Отчет во вложении.", r.TextBody);
                var a = (MimePart)r.Attachments.Single();
                Assert.Equal("WTR_" + today + "-" + today + ".xlsx", a.FileName);
                var ms = new MemoryStream();
                a.Content.DecodeTo(ms);
                // Cell B2 of the Report sheet holds the name of the worker registered above.
                Assert.Equal("Тестовый Сотрудник 1", new XLWorkbook(ms).Worksheet("Report").Cell("B2").GetString());
                // Every message in the device's inbox is marked seen, so the request was read.
                Assert.True(Imap("app", f => f.Fetch(0, -1, MessageSummaryItems.Flags).All(s => s.Flags.Value.HasFlag(MessageFlags.Seen))));
                // a reply that cannot be sent is logged
                d.Step("wait 1500", "tap nav_prefer", "pref EmailSets", "pref SmtpPort 1", "tap nav_home");
                // With SMTP port 1 the reply cannot go out, and the log names the recipient and
                // server:port.
                Send("boss", today);
                d.LogUntil("Error sending email (boss@localhost localhost:1)");
            }
        }

        [Fact]
        public void ReplyFollowsSenderAndSubject()
        {
            using (var d = new Device())
            {
                var now = DateTime.Now;
                var replies = new System.Collections.Generic.List<MimeMessage>();
                Send("guest", "01.01.2020"); // alone in the inbox when the checker starts, so it is answered at once
                d.Meanwhile = () =>
                {
                    replies.Add(Mail("guest", 1));
                    // Each boss reply is the next message in boss's inbox; replies.Count is
                    // already one ahead because of the guest reply, so it matches the 1-based
                    // index. A missing reply stops the loop, and the count check below then fails.
                    foreach (var s in new[] { "5", "Re: 01.02-3", "15,01,2020", "Fw: отчёт", null }) { Send("boss", s); var m = Mail("boss", replies.Count); if (m == null) return; replies.Add(m); }
                };
                d.Main(Settings.Concat(new[] { "tap nav_home" }).ToArray());
                // One refusal to guest plus five replies to boss.
                Assert.Equal(6, replies.Count(m => m != null));
                string Period(string from, string to) => "), отчет за период: " + from + "-" + to;
                Assert.EndsWith("), у вас нет прав на просмотр отчета", replies[0].Subject);
                Assert.Contains("добавить адрес guest@localhost в разрешенные адреса", replies[0].TextBody);
                // "5" alone means day 5 of the current month, both ends.
                Assert.EndsWith(Period("05" + now.ToString(".MM.yyyy"), "05" + now.ToString(".MM.yyyy")), replies[1].Subject);
                // The "Re: " prefix is ignored; "01.02-3" runs from 01.02 of this year to day 3 of
                // this month.
                Assert.EndsWith(Period("01.02." + now.Year, "03" + now.ToString(".MM.yyyy")), replies[2].Subject);
                // "15,01,2020" is read with commas as separators; that period has no records, so
                // the reply has no attachment.
                Assert.EndsWith(Period("15.01.2020", "15.01.2020"), replies[3].Subject);
                Assert.Equal("В заданном периоде не найдено ни одной записи.", replies[3].TextBody);
                Assert.Empty(replies[3].Attachments);
                // "Fw: отчёт" holds no period.
                Assert.EndsWith("), неправильный формат периода", replies[4].Subject);
                Assert.StartsWith("В теме письма должен быть указан период", replies[4].TextBody);
                Assert.EndsWith("), неправильный формат периода", replies[5].Subject); // a message without a subject
            }
        }

        [Fact]
        public void CheckEmailButtonSendsAndReadsBack()
        {
            using (var d = new Device())
            {
                const string Sent = "toast: Письмо успешно отправлено и получено";
                var o = d.Step(Device.ToMain.Concat(Settings).ToArray());
                // The code searches the inbox once, right after sending: when delivery is slower it says it failed, so press again.
                for (int i = 0; i < 5 && !o.Contains(Sent); i++)
                {
                    o = d.Step("pref CheckEmailButton");
                    // Waits until this press ends in either toast.
                    Assert.True(Device.Until(() => (o += d.Step("wait 300")).Contains(Sent) || o.Contains(Failed)));
                }
                Assert.Contains(Sent, o);
                // Exactly one seen message is expected: the check message, which the device read
                // back.
                Assert.Contains(" - проверка настроек - ", Imap("app", f => f.Fetch(0, -1, MessageSummaryItems.Envelope | MessageSummaryItems.Flags)
                    .Single(s => s.Flags.Value.HasFlag(MessageFlags.Seen)).Envelope.Subject));
            }
        }

        [Fact]
        public void CheckEmailButtonFailsOnWrongPasswordOrServer()
        {
            using (var d = new Device())
            {
                // A wrong mail password must make the check fail.
                var o = d.StepUntil(Failed, Device.ToMain.Concat(Settings).Concat(new[] { "pref SourceEmailPass wrong", "pref CheckEmailButton" }).ToArray());
                // The right password with an SMTP server address where none runs must also fail.
                o += d.StepUntil(Failed, "pref SourceEmailPass apppass", "pref SmtpServer 127.0.0.2", "pref CheckEmailButton");
                // One failure toast per press, and no success toast at all.
                Assert.Equal(2, o.Split('\n').Count(l => l.Trim() == Failed));
                Assert.DoesNotContain("успешно", o);
            }
        }
    }
}
