/*
 * Plain data holder for one history row: its row id, time strings, type, photo bitmap and two
 * flags.
 */
using System;
using Android.Graphics;

namespace WorkTime
{
	public class TableItemHistory
	{
		public long _RowId { get; set; }
		public string CheckTime { get; set; }
		public string Time { get; set; }
		public bool TimeTV { get; set; }
		public string Type { get; set; }
		public Bitmap Photo { get; set; }
		public bool In { get; set; }
	}
}
