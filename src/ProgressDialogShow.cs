/*
 * Show listener for a ProgressDialog that, once the dialog is shown, finds its built-in progress
 * bar and tints the spinning indicator grey.
 */
using Android.Content;
using Android.Graphics;
using Android.OS;
using Java.Lang;

namespace WorkTime
{
    public class ProgressDialogShow : Java.Lang.Object, IDialogInterfaceOnShowListener
    {
        Context _context;
        readonly Android.App.Activity _activity;
        Android.App.ProgressDialog _ProgressDialog;

        public ProgressDialogShow(Context context, Android.App.Activity activity, Android.App.ProgressDialog progressDialog)
        {
            _context = context;
            _activity = activity;
            _ProgressDialog = progressDialog;
        }

        public void OnShow(IDialogInterface dialog)
        {
            Android.Widget.ProgressBar Indicator = (Android.Widget.ProgressBar)_ProgressDialog.FindViewById(global::Android.Resource.Id.Progress);
            // Multiply scales each colour channel by 133/255, so a white pixel becomes 133,133,133
            // and black stays black.
            Indicator.IndeterminateDrawable.SetColorFilter(new Color(133, 133, 133), PorterDuff.Mode.Multiply);
        }
    }
}
