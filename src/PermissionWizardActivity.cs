/*
 * Start-up wizard that walks the user through the storage, camera and location permissions before
 * opening MainActivity. OnCreate first asks GetNeedPermissionWizard whether storage or camera is
 * still missing and, if neither is, starts MainActivity and finishes. Otherwise it shows the
 * wizard layout, and the Back and Next handlers move the shared CurrentPage counter between 1 and
 * 4 and call SetPageViews. SetPageViews renders that page and requests its permission through
 * Plugin.Permissions. Permission dialogs report back through OnRequestPermissionsResult, which
 * must forward to the plugin so its awaited requests can finish.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Plugin.CurrentActivity;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;

namespace WorkTime
{
    /// <summary>
    /// ConfigurationChanges makes the activity handle rotation and keyboard changes itself instead
    /// of being recreated, so CurrentPage and the wired handlers survive them; the screen is also
    /// fixed to landscape.
    /// </summary>
    [Activity(Label = "@string/app_name", MainLauncher = true, ConfigurationChanges = Android.Content.PM.ConfigChanges.ScreenSize | Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.Navigation | Android.Content.PM.ConfigChanges.KeyboardHidden | Android.Content.PM.ConfigChanges.Keyboard, ScreenOrientation = ScreenOrientation.Landscape, WindowSoftInputMode = SoftInput.StateAlwaysHidden)]
    public class PermissionWizardActivity : Activity
    {
        /// <summary>
        /// Wizard page from 1 to 4: 1 is the introduction, 2 storage, 3 camera and 4 location. Only
        /// the Back and Next handlers change it, and SetPageViews reads it.
        /// </summary>
        int CurrentPage = 1;

        EditText EditTextPermissionWizardMain;
        Button ButtonPermissionWizardBack;
        Button ButtonPermissionWizardNext;

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            // Passing the result to Plugin.Permissions completes the task that
            // RequestPermissionsAsync in SetPageViews is awaiting, which then sets the page text
            // and buttons.
            PermissionsImplementation.Current.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // Registers this activity with the current-activity plugin, which Plugin.Permissions
            // uses to check and request permissions, so it must run before
            // GetNeedPermissionWizard.
            CrossCurrentActivity.Current.Init(this, savedInstanceState);

            try
            {
                // Reading Result waits synchronously for the async check. Any exception here is
                // swallowed by the empty catch, and the wizard is then shown as if permissions
                // were missing.
                bool NeedWizard = GetNeedPermissionWizard().Result;

                // Storage and camera are both granted, so MainActivity is opened in place of the
                // wizard.
                if (NeedWizard == false)
                {
                    this.StartActivity(new Intent(Application.Context, typeof(MainActivity)));
                    Finish();
                }
            }
            catch
            {
            }

            // The wizard layout has one text area for the page message plus the Back and Next
            // buttons.
            SetContentView(Resource.Layout.Wizard);
            EditTextPermissionWizardMain = FindViewById<EditText>(Resource.Id.EditTextPermissionWizardMain);
            ButtonPermissionWizardBack = FindViewById<Button>(Resource.Id.ButtonPermissionWizardBack);
            ButtonPermissionWizardNext = FindViewById<Button>(Resource.Id.ButtonPermissionWizardNext);

            CurrentPage = 1;
            // Back stops at page 1 and re-renders, and page 1 itself disables Back.
            ButtonPermissionWizardBack.Click += delegate
            {
                if (CurrentPage != 1)
                {
                    CurrentPage -= 1;
                }
                SetPageViews();
            };
            // Next increments the page before the label test and never goes past 4. Trace: on page
            // 3 the label is still the default one, so the page becomes 4 and is rendered; on page
            // 4 the page stays 4, the label is the one set for page 4, and MainActivity is opened.
            ButtonPermissionWizardNext.Click += delegate
            {
                if (CurrentPage != 4)
                {
                    CurrentPage += 1;
                }

                // The label acts as the last-page flag, because SetPageViews resets it on every
                // call and changes it only on page 4.
                if (ButtonPermissionWizardNext.Text == "Запуск")
                {
                    this.StartActivity(new Intent(Application.Context, typeof(MainActivity)));
                    Finish();
                    return;
                }

                SetPageViews();
            };

            SetPageViews();
        }


        /// <summary>
        /// Returns true when storage or camera is not granted; location is not checked, so a
        /// missing location permission alone does not bring the wizard back. Each permission is
        /// only checked, never requested. An exception stops the loop and returns whatever was
        /// found up to that point.
        /// </summary>
        private async Task<bool> GetNeedPermissionWizard()
        {
            List<Plugin.Permissions.Abstractions.Permission> PermissionsCheck = new List<Plugin.Permissions.Abstractions.Permission>
            {
                Plugin.Permissions.Abstractions.Permission.Storage,
                Plugin.Permissions.Abstractions.Permission.Camera
            };

            bool IsNeed = false;
            try
            {
                foreach (Plugin.Permissions.Abstractions.Permission item in PermissionsCheck)
                {
                    PermissionStatus permissionStatus = await CrossPermissions.Current.CheckPermissionStatusAsync(item);
                    if(permissionStatus != PermissionStatus.Granted)
                    {
                        IsNeed = true;
                    }
                }
            }
            catch (Exception)
            {
            }

            return IsNeed;
        }


        /// <summary>
        /// As async void, callers do not wait for it, so the button state set here holds until the
        /// page's check or request finishes. Next is disabled first so it cannot be pressed while a
        /// request is pending, and its label is reset so that only page 4 carries the launch label.
        /// </summary>
        private async void SetPageViews()
        {
            ButtonPermissionWizardNext.Text = "Далее";
            ButtonPermissionWizardNext.Enabled = false;

            // Any exception from the plugin calls is swallowed, leaving the text and buttons as
            // last set, with Next possibly still disabled from the top of the method.
            try
            {
                PermissionStatus permissionStatus;

                switch (CurrentPage)
                {
                    case 1:
                        // Page 1 is text only and lists all three permissions; Back is disabled
                        // because there is no earlier page.
                        EditTextPermissionWizardMain.Text = "Для работы приложения необходимо дать следующие разрешения:" + "\r\n" + "\r\n" +
                            "   «Доступ к внутренней памяти» - для записи данных." + "\r\n" +
                            "   «Камера» - для считывания карт сотрудников и их фотографирования." + "\r\n" +
                            "   «Геолокация» - для записи местоположения при фиксации времени.";

                        ButtonPermissionWizardBack.Enabled = false;
                        ButtonPermissionWizardNext.Enabled = true;

                        break;
                    case 2:
                        // Checks first and requests only when not granted, so returning to a
                        // granted page shows the success text without a system dialog.
                        permissionStatus = await CrossPermissions.Current.CheckPermissionStatusAsync(Plugin.Permissions.Abstractions.Permission.Storage);
                        
                        if (permissionStatus != PermissionStatus.Granted)
                        {
                            var results = await CrossPermissions.Current.RequestPermissionsAsync(new[] { Plugin.Permissions.Abstractions.Permission.Storage });

                            // If the result dictionary lacks the key, the status from the check is
                            // kept.
                            if (results.ContainsKey(Plugin.Permissions.Abstractions.Permission.Storage))
                            {
                                permissionStatus = results[Plugin.Permissions.Abstractions.Permission.Storage];
                            }
                            
                            // Unknown is treated like Granted, so Next is enabled for it. Any
                            // other status keeps Next disabled, and pressing Back then Next runs
                            // the request again.
                            if (permissionStatus == PermissionStatus.Granted || permissionStatus == PermissionStatus.Unknown)
                            {
                                EditTextPermissionWizardMain.Text = "Разрешение «Доступ к внутренней памяти» получено.";

                                ButtonPermissionWizardBack.Enabled = true;
                                ButtonPermissionWizardNext.Enabled = true;
                            }
                            else
                            {
                                EditTextPermissionWizardMain.Text = "Для работы приложения необходимо разрешение «Доступ к внутренней памяти»";

                                ButtonPermissionWizardBack.Enabled = true;
                                ButtonPermissionWizardNext.Enabled = false;
                            }
                        }
                        else
                        {
                            EditTextPermissionWizardMain.Text = "Разрешение «Доступ к внутренней памяти» получено.";

                            ButtonPermissionWizardBack.Enabled = true;
                            ButtonPermissionWizardNext.Enabled = true;
                        }

                        break;
                    case 3:
                        permissionStatus = await CrossPermissions.Current.CheckPermissionStatusAsync(Plugin.Permissions.Abstractions.Permission.Camera);

                        if (permissionStatus != PermissionStatus.Granted)
                        {
                            var results = await CrossPermissions.Current.RequestPermissionsAsync(new[] { Plugin.Permissions.Abstractions.Permission.Camera });

                            if (results.ContainsKey(Plugin.Permissions.Abstractions.Permission.Camera))
                            {
                                permissionStatus = results[Plugin.Permissions.Abstractions.Permission.Camera];
                            }
                            
                            if (permissionStatus == PermissionStatus.Granted || permissionStatus == PermissionStatus.Unknown)
                            {
                                EditTextPermissionWizardMain.Text = "Разрешение «Камера» получено.";

                                ButtonPermissionWizardBack.Enabled = true;
                                ButtonPermissionWizardNext.Enabled = true;

                                // Called only once the camera permission is confirmed, in both the
                                // request branch and the already-granted branch.
                                StaticVoids.GetCamRes(this, true);
                            }
                            else
                            {
                                EditTextPermissionWizardMain.Text = "Для работы приложения необходимо разрешение «Камера»";

                                ButtonPermissionWizardBack.Enabled = true;
                                ButtonPermissionWizardNext.Enabled = false;
                            }
                        }
                        else
                        {
                            EditTextPermissionWizardMain.Text = "Разрешение «Камера» получено.";

                            ButtonPermissionWizardBack.Enabled = true;
                            ButtonPermissionWizardNext.Enabled = true;

                            StaticVoids.GetCamRes(this, true);
                        }

                        break;
                    case 4:
                        permissionStatus = await CrossPermissions.Current.CheckPermissionStatusAsync(Plugin.Permissions.Abstractions.Permission.Location);

                        if (permissionStatus != PermissionStatus.Granted)
                        {
                            var results = await CrossPermissions.Current.RequestPermissionsAsync(new[] { Plugin.Permissions.Abstractions.Permission.Location });

                            if (results.ContainsKey(Plugin.Permissions.Abstractions.Permission.Location))
                            {
                                permissionStatus = results[Plugin.Permissions.Abstractions.Permission.Location];
                            }
                            
                            // Unlike storage and camera, location is optional: Next stays enabled
                            // in both outcomes and only the message differs.
                            if (permissionStatus == PermissionStatus.Granted || permissionStatus == PermissionStatus.Unknown)
                            {
                                EditTextPermissionWizardMain.Text = "Разрешение «Геолокация» получено.";

                                ButtonPermissionWizardBack.Enabled = true;
                                ButtonPermissionWizardNext.Enabled = true;
                            }
                            else
                            {
                                EditTextPermissionWizardMain.Text = "Разрешение «Геолокация» не получено. Вы не сможете записывать местоположение при фиксации времени.";

                                ButtonPermissionWizardBack.Enabled = true;
                                ButtonPermissionWizardNext.Enabled = true;
                            }
                        }
                        else
                        {
                            EditTextPermissionWizardMain.Text = "Разрешение «Геолокация» получено.";

                            ButtonPermissionWizardBack.Enabled = true;
                            ButtonPermissionWizardNext.Enabled = true;
                        }

                        // Set after the awaits, so the launch label appears only once the location
                        // step has finished; the Next handler opens MainActivity when it sees this
                        // label.
                        ButtonPermissionWizardNext.Text = "Запуск";

                        break;


                    default:
                        break;
                }
            }
            catch (Exception)
            {
            }
        }


    }
}
