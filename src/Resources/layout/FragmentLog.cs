/*
 * Shows the app's shared log text in a read-only edit box, checks the third navigation menu entry
 * when its view is built, and records itself as the current fragment on each resume.
 */
using Android.OS;
using Android.Support.V4.App;
using Android.Views;
using Android.Widget;

namespace WorkTime.Resources.layout
{
    public class FragmentLog : Fragment
    {
        EditText EditTextLog;

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

        }

        public static FragmentLog NewInstance()
        {
            return new FragmentLog { Arguments = new Bundle() };
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.FragmentLog, container, false);
            // GetItem is zero-based, so index 2 checks the third menu entry.
            App.navigationView.Menu.GetItem(2).SetChecked(true);

            EditTextLog = view.FindViewById<EditText>(Resource.Id.EditTextLog);
            EditTextLog.Text = App.LogText;
            // Puts the caret after the last character of the log.
            EditTextLog.SetSelection(EditTextLog.Text.Length);
            // Removing the key listener stops keyboard edits to the displayed log.
            EditTextLog.KeyListener = null;
            return view;
        }

        public override void OnResume()
        {
            base.OnResume();
            App.CurrentFragmentNumber = 4;
        }
    }
}
