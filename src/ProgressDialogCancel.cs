/*
 * Cancel listener for a dialog that keeps the given context and activity but does nothing when the
 * dialog is cancelled.
 */
using Android.Content;
using Java.Lang;

namespace WorkTime
{
    public class ProgressDialogCancel : Java.Lang.Object, IDialogInterfaceOnCancelListener
    {
        Context _context;
        readonly Android.App.Activity _activity;

        public ProgressDialogCancel(Context context, Android.App.Activity activity)
        {
            _context = context;
            _activity = activity;
        }

        public void OnCancel(IDialogInterface dialog)
        {
        }
    }
}
