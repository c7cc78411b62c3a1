// Stand-in for the licence (activation) server the app asks with a PIN: a small HTTP server on
// http://localhost:43733/ that refuses every PIN with the app's own refusal answer, "errorNoPin".
using System.Net;
using System.Text;
using System.Threading;

namespace StandIn
{
    public static class LicenceServer
    {
        // On the host and port of $WORKTIME_ACTADR when set, so each device can have its own.
        public static readonly string Prefix = System.Environment.GetEnvironmentVariable("WORKTIME_ACTADR") is string a ? new System.Uri(a).GetLeftPart(System.UriPartial.Authority) + "/" : "http://localhost:43733/";
        static HttpListener listener;

        public static void Start()
        {
            if (listener != null) return;
            var l = new HttpListener();
            l.Prefixes.Add(Prefix);
            l.Start();
            listener = l;
            new Thread(() =>
            {
                var answer = Encoding.UTF8.GetBytes("errorNoPin");
                while (l.IsListening)
                    try
                    {
                        var c = l.GetContext();
                        c.Response.ContentType = "text/plain; charset=utf-8";
                        c.Response.ContentLength64 = answer.Length;
                        c.Response.OutputStream.Write(answer, 0, answer.Length);
                        c.Response.Close();
                    }
                    catch { }
            }) { IsBackground = true, Name = "licence server" }.Start();
        }

        public static void Stop()
        {
            var l = listener;
            listener = null;
            if (l != null) { l.Stop(); l.Close(); }
        }
    }
}
