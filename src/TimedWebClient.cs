/*
 * WebClient that gives every request a timeout, 10000 milliseconds by default or the value passed
 * to the constructor.
 */
using System;
using System.Net;
namespace WorkTime
{
	class TimedWebClient : WebClient
	{
		private int _time;
		public TimedWebClient()
		{
			_time = 10000;
		}
		public TimedWebClient(int _newtime)
		{
			_time = _newtime;
		}
		protected override WebRequest GetWebRequest(System.Uri uri)
		{
			WebRequest w = base.GetWebRequest(uri);
			w.Timeout = _time;
			return w;
		}
	}
}
