/*
 * Wakes the screen and brings the main activity to the front. ExpandApp waits one second and calls
 * wakeDevice. Then, only when App reports the main activity is not visible, it starts MainActivity
 * with a launcher intent on the UI thread. Both methods catch every exception and write it to the
 * log instead of throwing.
 */
using System;
using Android.OS;

namespace WorkTime
{
    public static class Automatics
    {
        internal static void ExpandApp()
        {
            try
            {
                // Blocks the calling thread for one second before waking; on the UI thread this
                // would freeze the screen for that time.
                System.Threading.Thread.Sleep(1000);
                wakeDevice();
                if (!App.MainActivityVisible)
                {
                    // Starting the activity is posted to the UI thread because ExpandApp runs on
                    // whatever thread called it.
                    App.MainActivity.RunOnUiThread(() =>
                    {
                        var activity = new Android.Content.Intent(App.MainActivity, typeof(MainActivity));
                        activity.SetAction(Android.Content.Intent.ActionMain);
                        activity.SetFlags(Android.Content.ActivityFlags.NewTask);
                        activity.AddCategory(Android.Content.Intent.CategoryLauncher);
                        App.MainActivity.StartActivity(activity);
                    });
                }
            }
            catch (Exception e)
            {
                StaticVoids.SaveLog("Error expand app: " + e.Message.Trim().Replace("\r\n", " "));
            }
        }
        internal static void wakeDevice()
        {
            try
            {
                Android.OS.PowerManager pm = (PowerManager)App.MainActivity.GetSystemService(Android.Content.Context.PowerService);
                // The wake-lock flag values are read by reflection from the Java PowerManager
                // class and OR-ed together; ACQUIRE_CAUSES_WAKEUP turns the screen on when the
                // lock is acquired.
                int SCREEN_BRIGHT_WAKE_LOCK = pm.Class.GetField("SCREEN_BRIGHT_WAKE_LOCK").GetInt(null);
                int FULL_WAKE_LOCK = pm.Class.GetField("FULL_WAKE_LOCK").GetInt(null);
                int ACQUIRE_CAUSES_WAKEUP = pm.Class.GetField("ACQUIRE_CAUSES_WAKEUP").GetInt(null);
                Android.OS.PowerManager.WakeLock wakeLock = pm.NewWakeLock((WakeLockFlags)(SCREEN_BRIGHT_WAKE_LOCK | FULL_WAKE_LOCK | ACQUIRE_CAUSES_WAKEUP), "ScreenWakeLock");
                // The lock is released right after acquiring, so it only triggers the wake-up and
                // does not keep the screen on.
                wakeLock.Acquire();
                wakeLock.Release();
            }
            catch (Exception e)
            {
                StaticVoids.SaveLog("Error wake device: " + e.Message.Trim().Replace("\r\n", " "));
            }
        }
    }
}
