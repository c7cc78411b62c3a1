/*
 * End-to-end tests of the app's report web server. Each test drives a Device through taps and
 * preference toggles, then queries the server on localhost port 43731 and checks the returned XML.
 * Fetch turns failures into strings, so one assertion style covers a body, an HTTP status code or
 * a connection failure.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Xunit;

namespace WorkTime.Tests
{
    public class WebServerTests
    {
        /// <summary>
        /// Uses the day.month.year form that the from and to parameters accept; a bare year is
        /// rejected with 400.
        /// </summary>
        static readonly string Today = DateTime.Today.ToString("dd.MM.yyyy");

        static string Fetch(string query)
        {
            // No proxy, so the request goes straight to localhost; UTF-8 keeps Cyrillic names
            // comparable. An error response yields its numeric code, such as "403", and no
            // response yields the WebException status name, such as "ConnectFailure".
            try { using (var w = new WebClient { Encoding = Encoding.UTF8, Proxy = null }) return w.DownloadString("http://localhost:43731/" + query); }
            catch (WebException e) { return e.Response is HttpWebResponse r ? ((int)r.StatusCode).ToString() : e.Status.ToString(); }
        }

        [Fact]
        public void ReportShowsThePeriodsRegistrations()
        {
            using (var d = new Device())
            {
                d.Step(Device.ToMain);
                Assert.Contains("(Отчеты будут доступны по http://", d.Step("tap nav_prefer", "pref WebServerEnable", "wait 500", "screen"));
                // Before any check-in, today's report is empty.
                Assert.Equal("<DocumentElement />", Fetch("?from=" + Today + "&to=" + Today));
                // Checking in the worker at list position 3 creates the first registration, _id 1.
                d.Step("tap nav_home", "wait 1500", "item listviewWorkers 3", "tap ButtonIN");
                Assert.Matches("<TimeSheet>\\s+<_id>1</_id>\\s+<DateRow>[-0-9]+ [:0-9]+</DateRow>\\s+<UserName>Тестовый Сотрудник 1</UserName>", Fetch("?from=" + Today + "&to=" + Today));
            }
        }

        [Fact]
        public void PasswordPeriodAndSwitchAreHeeded()
        {
            using (var d = new Device())
            {
                d.Step(Device.ToMain);
                d.Step("item listviewWorkers 3", "tap ButtonIN", "tap nav_prefer", "pref WebServerEnable", "pref WebServerSets", "pref WebPassword pw", "wait 500");
                string period = "?from=" + Today + "&to=" + Today;
                Assert.Contains("<input type=\"password\" name=\"password\">", Fetch(""));
                // With a password set, a missing or wrong password gets 403.
                Assert.Equal("403", Fetch(period));
                Assert.Equal("403", Fetch(period + "&password=px"));
                Assert.Contains("<UserName>Тестовый Сотрудник 1</UserName>", Fetch(period + "&password=pw"));
                Assert.Equal("<DocumentElement />", Fetch("?from=01.01.2020&to=31.12.2020&password=pw"));
                Assert.Equal("400", Fetch("?from=2020&to=" + Today + "&password=pw"));
                // Toggling the switch again stops the server, and the next fetch cannot connect.
                d.Step("back", "pref WebServerEnable", "wait 500");
                Assert.Equal("ConnectFailure", Fetch(""));
                d.Step("pref WebServerEnable", "wait 500");
                Assert.Contains("<UserName>Тестовый Сотрудник 1</UserName>", Fetch(period + "&password=pw"));
                // An FTP upload in XML carries the photos; the web report after it still has none.
                string name = "w" + Guid.NewGuid().ToString("N").Substring(0, 8);
                FtpTests.Server();
                // Turns on photo capture and XML FTP upload, then checks the worker out to trigger
                // an upload.
                d.Step(new[] { "pref CameraSets", "pref GetPhoto", "back" }.Concat(FtpTests.Setup(name)).Concat(FtpTests.Ftp("pref FTPXMLFormat"))
                    .Concat(new[] { "item listviewWorkers 3", "tap ButtonOUT" }).ToArray());
                // Single requires exactly one uploaded file with this run's random name.
                Assert.True(Device.Until(() => File.ReadAllText(Directory.GetFiles(FtpTests.Dir, "*_" + name + "_*.xml").Single()).Contains("<PhotoEnd>")));
                Assert.DoesNotContain("<Photo", Fetch(period + "&password=pw"));
            }
        }
    }
}
