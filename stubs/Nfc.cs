// Stand-in for Android.Nfc (NfcAdapter with foreground dispatch, Tag). The device's `nfc HEX` command calls
// NfcAdapter.Touch: a tag goes to the resumed activity that enabled foreground dispatch, through the
// PendingIntent it gave (a SingleTop intent for itself: pause, OnNewIntent, resume; otherwise a new activity).
using System.Linq;
using Android.App;
using Android.Content;
using StandIn;

namespace Android.Nfc
{
    public class Tag : Java.Lang.Object
    {
        internal Tag() { }
    }

    public class NfcAdapter : Java.Lang.Object
    {
        public const string ActionTagDiscovered = "android.nfc.action.TAG_DISCOVERED", ActionTechDiscovered = "android.nfc.action.TECH_DISCOVERED",
            ExtraTag = "android.nfc.extra.TAG", ExtraId = "android.nfc.extra.ID";
        static readonly NfcAdapter adapter = new NfcAdapter();
        Activity activity;
        PendingIntent pending;
        public static NfcAdapter GetDefaultAdapter(Context context) => adapter;

        public void EnableForegroundDispatch(Activity activity, PendingIntent intent, IntentFilter[] filters, string[][] techLists)
        {
            this.activity = activity;
            pending = intent;
        }

        /// <summary>A tag with this id touches the device. Without a resumed activity holding foreground
        /// dispatch nothing on the device takes it.</summary>
        public static void Touch(byte[] id) => Device.RunOnUi(() =>
        {
            var a = adapter.activity;
            if (a == null || a != Device.Top || !a.resumed || a.IsFinishing || Device.AtHome) return;
            var target = adapter.pending?.Intent;
            var intent = new Intent(ActionTagDiscovered) { Component = target?.Component ?? a.GetType(), Flags = target?.Flags ?? 0 };
            intent.PutExtra(ExtraTag, new Tag());
            intent.PutExtra(ExtraId, id.ToArray());
            if (intent.Component == a.GetType() && (intent.Flags & ActivityFlags.SingleTop) != 0)
            {
                a.StandInPause();
                a.StandInNewIntent(intent);
                a.StandInResume();
            }
            else a.StartActivity(intent);
        });
    }
}
