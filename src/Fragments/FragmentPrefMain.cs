/*
 * Builds the settings screens from one preference XML resource, and uses the same fragment type
 * for the root screen and for each nested screen. OnNavigateToScreen opens a nested screen and
 * passes that screen's key in the arguments bundle. On the root screen, three service switches
 * show or hide their settings entries and start or stop background work. On nested screens,
 * handlers react to pin-code, camera, location and mail-account edits, and a mail check sends and
 * then receives a message on a worker thread. The original summaries are saved before they are
 * rewritten from current values, so an emptied text field can fall back to its XML summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Android.Content;
using Android.OS;
using Android.Support.V4.App;
using Android.Support.V4.Content;
using Android.Support.V7.Preferences;
using Android.Text;
using Android.Text.Method;
using Android.Text.Util;
using Android.Widget;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MimeKit;

namespace WorkTime.Fragments
{
	public class FragmentPrefMain : PreferenceFragmentCompat, ISharedPreferencesOnSharedPreferenceChangeListener
	{

		/// <summary>
		/// The branch depends on whether Arguments is set. A nested screen carries its key under
		/// "rootKey", while the root screen uses the rootKey supplied by the framework.
		/// </summary>
		public override void OnCreatePreferences(Bundle savedInstanceState, string rootKey)
		{
			// Checks the navigation menu entry at index 3, which matches CurrentFragmentNumber 3
			// set in OnResume.
			App.navigationView.Menu.GetItem(3).SetChecked(true);
			// Cleared so that only the summaries of the screen about to load are kept.
			// updatePrefSummary takes the first match through FirstOrDefault, so a leftover entry
			// for the same key would win.
			_listSummaries.Clear();
			if (Arguments != null)
			{
				String key = Arguments.GetString("rootKey");
				SetPreferencesFromResource(Resource.Xml.preferences, key);
				// Runs before initSummary so the XML summaries are recorded before
				// updatePrefSummary overwrites them with current values.
				FillSummaryList(PreferenceScreen);
				// With readAgain set to false, defaults are written only if they have not been
				// applied before, so existing user values stay.
				PreferenceManager.SetDefaultValues(Activity, Resource.Xml.preferences, false);
				initSummary(PreferenceScreen);

				// These lookups return null when the loaded screen lacks the key. The handlers
				// below are attached only when their own preference is present.
				Preference CheckEmailButton = FindPreference("CheckEmailButton");
				EditTextPreference SourceEmail = (EditTextPreference)FindPreference("SourceEmail");
				EditTextPreference SourceEmailPass = (EditTextPreference)FindPreference("SourceEmailPass");
				EditTextPreference SmtpServer = (EditTextPreference)FindPreference("SmtpServer");
				EditTextPreference SmtpPort = (EditTextPreference)FindPreference("SmtpPort");
				EditTextPreference ImapServer = (EditTextPreference)FindPreference("ImapServer");
				EditTextPreference ImapPort = (EditTextPreference)FindPreference("ImapPort");
				SwitchPreferenceCompat SslEnable = (SwitchPreferenceCompat)FindPreference("SslEnable");

				EditTextPreference PinCode = (EditTextPreference)FindPreference("PinCode");
				if (PinCode != null)
				{
					PinCode.PreferenceChange += delegate (object sender, Preference.PreferenceChangeEventArgs e)
					{
						// Accepted only when the trimmed value is 23 characters and splitting on
						// '-' gives exactly four parts, meaning three hyphens. For example,
						// XXXXX-XXXXX-XXXXX-XXXXX gives 4×5+3 = 23.
						string l = e.NewValue.ToString().Trim();
						if (l.Length == 23 && l.Split('-').Length == 4)
						{
							StaticVoids.ActPC(l);
							// Maps App.UCount to the displayed limit: 0→10, 1→25, 2→50, 3→no
							// limit, and any other value→10. updatePrefSummary uses the same
							// mapping.
							string it = (App.UCount == 0) ? "10" : (App.UCount == 1) ? "25" : (App.UCount == 2) ? "50" : (App.UCount == 3) ? "без ограничений" : "10";
							PinCode.Summary = "Текущее ограничение: " + it;
						}
						else
						{

							App.MainActivity.RunOnUiThread(() =>
							{
								Toast.MakeText(App.MainActivity, GetString(Resource.String.wrongpin), ToastLength.Long).Show();
							});
						}
					};
				}

				SwitchPreferenceCompat UseBackCamera = (SwitchPreferenceCompat)FindPreference("UseBackCamera");
				if (UseBackCamera != null)
				{
					// Checked is read in the click handler after the switch has toggled. GetCamRes
					// receives false when the back camera is selected and true otherwise.
					UseBackCamera.PreferenceClick += delegate (object sender, Preference.PreferenceClickEventArgs e)
					{
						if (UseBackCamera.Checked)
							StaticVoids.GetCamRes(App.MainActivity, false);
						else
							StaticVoids.GetCamRes(App.MainActivity, true);
					};
				}

				SwitchPreferenceCompat GPSEnable = (SwitchPreferenceCompat)FindPreference("GPSEnable");
				if (GPSEnable != null)
				{
					GPSEnable.PreferenceClick += delegate (object sender, Preference.PreferenceClickEventArgs e)
					{
						// When the switch has just been turned on but fine location permission is
						// missing, the permission request starts and the switch is turned back
						// off. The setting therefore stays off until the user enables it again.
						if (GPSEnable.Checked && ContextCompat.CheckSelfPermission(App.MainActivity,
						Android.Manifest.Permission.AccessFineLocation) != Android.Content.PM.Permission.Granted)
						{
							MainActivity.verifyPermissions(App.MainActivity, "location");
							GPSEnable.Checked = false;
							e.Handled = true;
						}
					};
				}

				//Проверка работы почты на отправку и прием
				if (CheckEmailButton != null)
				{
					// The check reads the field values at click time. Its network calls block, so
					// it runs on a new thread while a cancelable spinner dialog is shown, and the
					// dialog and summary are updated back on the UI thread.
					CheckEmailButton.PreferenceClick += delegate
					{

						CheckEmailButton.Summary = "Отправляется тестовое письмо...";
						Android.App.ProgressDialog mydialog = Android.App.ProgressDialog.Show(App.MainActivity, "", "Отправка/получение письма...");
						mydialog.SetProgressStyle(Android.App.ProgressDialogStyle.Spinner);
						mydialog.SetCancelable(true);
						mydialog.SetCanceledOnTouchOutside(false);
						mydialog.SetOnCancelListener(new ProgressDialogCancel(App.MainActivity, App.MainActivity));
						mydialog.SetOnShowListener(new ProgressDialogShow(App.MainActivity, App.MainActivity, mydialog));

						new System.Threading.Thread(new System.Threading.ThreadStart(delegate
						{
							// Each field is trimmed, and a null Text stays null through ?. before
							// reaching SendTestEmail. There, any failure is caught and returned as
							// false.
							bool SendEmailRes =
SendTestEmail(SourceEmail.Text?.Trim(), SourceEmailPass.Text?.Trim(), SmtpServer.Text?.Trim(), SmtpPort.Text?.Trim(), ImapServer.Text?.Trim(), ImapPort.Text?.Trim(), SslEnable.Checked);
							// Dismissal and the result display are posted as two UI-thread actions
							// and run in the order posted.
							App.MainActivity.RunOnUiThread(() =>
							{
								mydialog.Dismiss();
							});
							App.MainActivity.RunOnUiThread(() =>
							{
								if (SendEmailRes)
								{
									CheckEmailButton.Summary = "Письмо успешно отправлено и получено";
									Toast.MakeText(App.MainActivity, "Письмо успешно отправлено и получено", ToastLength.Long).Show();
								}
								else
								{
									CheckEmailButton.Summary = "Ошибка отправки и получения письма!";
									Toast.MakeText(App.MainActivity, "Ошибка отправки и получения письма!", ToastLength.Long).Show();
								}
							});
						})).Start();
					};
				}

				if (SourceEmail != null)
				{
					SourceEmail.PreferenceChange += delegate (object sender, Preference.PreferenceChangeEventArgs e)
					{
						try
						{
							string text = e.NewValue.ToString().Trim();
							// The MailAddress constructor throws on malformed input, and the catch
							// below then leaves the server fields unchanged.
							System.Net.Mail.MailAddress address = new System.Net.Mail.MailAddress(text);
							if (address.Host == "mail.ru" || address.Host == "inbox.ru" || address.Host == "list.ru" || address.Host == "bk.ru"
										|| address.Host == "yandex.ru" || address.Host == "gmail.com")
							{
								if (address.Host == "inbox.ru" || address.Host == "list.ru" || address.Host == "bk.ru")
								{
									SmtpServer.Text = "smtp.mail.ru";
									ImapServer.Text = "imap.mail.ru";
								}
								else
								{
									SmtpServer.Text = "smtp." + address.Host;
									ImapServer.Text = "imap." + address.Host;
								}
								SmtpPort.Text = "465";
								ImapPort.Text = "993";
								SslEnable.Checked = true;
								if (address.Host == "gmail.com")
								{
									// For the gmail.com host, an extra dialog appears whose text
									// is linkified and made clickable through LinkMovementMethod.
									string msg = "Для работы с Gmail вам необходимо включить настройку «Небезопасные приложения разрешены» в параметрах почтового ящика: " + " \r\n\r\n" + "https://www.google.com/settings/security/lesssecureapps";
									SpannableString mes = new SpannableString(msg);
									Linkify.AddLinks(mes, MatchOptions.All);

									TextView tv = new TextView(Activity);
									tv.TextFormatted = mes;
									tv.SetPadding(20, 20, 20, 20);
									tv.MovementMethod = LinkMovementMethod.Instance;
									Android.App.AlertDialog.Builder builder = new Android.App.AlertDialog.Builder(Activity)
										.SetView(tv)
										.SetPositiveButton("OK", (sender1, args) =>
										{

										});
									Android.App.AlertDialog dialog = builder.Create();
									dialog.Window.SetSoftInputMode(Android.Views.SoftInput.StateAlwaysVisible);
									dialog.Show();
									// The standard message view also gets link handling, but only
									// when it is found, since a custom view is set.
									TextView message = (TextView)dialog.FindViewById(Resource.Id.message);
									if (message != null)
									{
										message.MovementMethod = LinkMovementMethod.Instance;
									}
								}
							}
						}
						catch (Exception)
						{
							return;
						}
					};
					return;
				}
			}
			else
			{
				// The root screen holds the web server, email and FTP switches and their settings
				// entries.
				SetPreferencesFromResource(Resource.Xml.preferences, rootKey);
				PreferenceManager.SetDefaultValues(Activity, Resource.Xml.preferences, false);
				FillSummaryList(PreferenceScreen);

				SwitchPreferenceCompat webServerEnable = (SwitchPreferenceCompat)FindPreference("WebServerEnable");
				
				// InitIp runs before App.IpAddresses is read below.
				StaticVoids.InitIp();
				
				try
				{
					if (App.IpAddresses != null)
					{
						string ipport = "";
						foreach (System.Net.IPAddress a in App.IpAddresses)
						{
							ipport = ipport + "http://" + a.ToString() + ":43731, ";
						}
						if (ipport != "")
						{
							ipport = ipport.Trim().Substring(0, ipport.Trim().Length - 1);
							webServerEnable.Summary = "Отчеты будут доступны по " + ipport;

						}
					}
				}
				catch { }
						
				SwitchPreferenceCompat emailEnable = (SwitchPreferenceCompat)FindPreference("EmailEnable");
				SwitchPreferenceCompat ftpEnable = (SwitchPreferenceCompat)FindPreference("FTPEnable");

				Preference webserverSets = FindPreference("WebServerSets");
				Preference emailSets = FindPreference("EmailSets");
				Preference ftpSets = FindPreference("FTPSets");
				
				// Each switch's stored boolean, false by default, sets both its checked state and
				// its settings entry's visibility. The click handlers then keep the two in sync.
				SetViewsVisible(webServerEnable, webserverSets);
				SetViewsVisible(emailEnable, emailSets);
				SetViewsVisible(ftpEnable, ftpSets);

				SetViewsEventClick(webServerEnable, webserverSets);
				SetViewsEventClick(emailEnable, emailSets);
				SetViewsEventClick(ftpEnable, ftpSets);

				PreferenceManager.SetDefaultValues(Activity, Resource.Xml.preferences, false);
				// Rewrites the summaries from the current values after the visibility setup.
				initSummary(PreferenceScreen);
			}
		}

		/// <summary>
		/// Sends a message to the account's own address over SMTP with a fresh GUID in the subject,
		/// then logs in over IMAP and looks for that GUID among unseen inbox messages. Returns true
		/// only when a match is found, after marking it seen. Any exception, including a
		/// non-numeric port in int.Parse, shows the exception text as a toast and returns false.
		/// </summary>
		private bool SendTestEmail(string SourceEmail, string SourceEmailPass, string SmtpServer, string SmtpPort, string ImapServer, string ImapPort, bool SslEnable)
		{
			try
			{
				//Отправка письма
				Guid g = Guid.NewGuid();
				var message = new MimeMessage();
				message.From.Add(MailboxAddress.Parse(SourceEmail));
				message.To.Add(MailboxAddress.Parse(SourceEmail));
				message.Subject = "Регистартор рабочего времени (" + App.DeviceName + ") - проверка настроек - " + g.ToString();
				BodyBuilder bodyBuilder = new BodyBuilder();
				bodyBuilder.HtmlBody = "";
				bodyBuilder.TextBody = "";
				message.Body = bodyBuilder.ToMessageBody();

				using (var client = new SmtpClient())
				{
					// Timeout is in milliseconds, so each SMTP operation may wait up to 30
					// seconds.
					client.Timeout = 30000;

					// With SSL off, SecureSocketOptions.None connects without any SSL or TLS.
					client.Connect(SmtpServer, int.Parse(SmtpPort), (SslEnable == true) ? MailKit.Security.SecureSocketOptions.SslOnConnect : MailKit.Security.SecureSocketOptions.None);
					client.Authenticate(SourceEmail, SourceEmailPass);
					client.Send(message);
					client.Disconnect(true);
				}

				//Получение письма
				using (var client = new ImapClient())
				{
					client.Timeout = 30000;
					client.Connect(ImapServer, int.Parse(ImapPort), (SslEnable == true) ? MailKit.Security.SecureSocketOptions.SslOnConnect : MailKit.Security.SecureSocketOptions.None);
					client.Authenticate(SourceEmail, SourceEmailPass);
					IMailFolder mailbox = client.Inbox;
					mailbox.Open(FolderAccess.ReadWrite);
					IMailFolder sent = (client.Capabilities & (ImapCapabilities.SpecialUse | ImapCapabilities.XList)) != 0 ? client.GetFolder(SpecialFolder.Sent) : null;
					var uids = mailbox.Search(MailKit.Search.SearchQuery.NotSeen);
					List<UniqueId> ListUids = new List<UniqueId>(uids);
					// Reversed so that higher UIDs, normally the newest messages, are fetched
					// first.
					ListUids.Reverse();
					foreach (UniqueId Uid in ListUids)
					{
						var msg = mailbox.GetMessage(Uid);
						// Matching on this GUID skips earlier test messages, because each one
						// carries a different GUID.
						bool IsTestMessage = msg.Subject?.Contains(g.ToString()) == true;

						if (IsTestMessage)
						{
							var summaries = mailbox.Fetch(new UniqueId[] { Uid },
										MessageSummaryItems.Envelope | MessageSummaryItems.UniqueId);
							mailbox.AddFlags(Uid, MessageFlags.Seen, true);
							client.Disconnect(true);
							return true;
						}
					}
					client.Disconnect(true);
					return false;
				}
			}
			catch(Exception ex)
			{
				App.MainActivity.RunOnUiThread(() =>
				{
					Toast.MakeText(App.MainActivity,ex.ToString(), ToastLength.Long).Show();
				});
				return false;
			}
		}

		/// <summary>
		/// Unregistering is paired with the registration in OnResume, so summaries are not updated
		/// while the fragment is paused.
		/// </summary>
		public override void OnPause()
		{
			base.OnPause();
			ISharedPreferences prefs = PreferenceManager.GetDefaultSharedPreferences(Activity);
			prefs.UnregisterOnSharedPreferenceChangeListener(this);
		}

		public override void OnResume()
		{
			base.OnResume();
			App.CurrentFragmentNumber = 3;
			if (App.isNFC)
			{
				// The NFC flag is reset whenever this screen resumes.
				App.isNFC = false;
			}

			ISharedPreferences prefs = PreferenceManager.GetDefaultSharedPreferences(Activity);
			prefs.RegisterOnSharedPreferenceChangeListener(this);
		}

		/// <summary>
		/// Holds the key and XML summary of each leaf preference on the loaded screen, in tree
		/// order. These serve as fallback summaries when a text field becomes empty.
		/// </summary>
		private List<KeyValuePair<string, string>> _listSummaries = new List<KeyValuePair<string, string>>();

		/// <summary>
		/// Recurses depth-first through groups and records only the leaves. A null preference ends
		/// that branch.
		/// </summary>
		private void FillSummaryList(Preference p)
		{
			if (p == null)
			{
				return;
			}
			if (p is PreferenceGroup)
			{
				PreferenceGroup group = (PreferenceGroup)p;
				for (int k = 0; k < group.PreferenceCount; k++)
				{
					FillSummaryList(group.GetPreference(k));
				}
			}
			else
			{
				_listSummaries.Add(new KeyValuePair<string, string>(p.Key, p.Summary));
			}
		}

		/// <summary>
		/// Walks the same tree as FillSummaryList and applies updatePrefSummary to every leaf.
		/// </summary>
		private void initSummary(Preference p)
		{
			if (p is PreferenceGroup)
			{
				PreferenceGroup pGrp = (PreferenceGroup)p;
				for (int i = 0; i < pGrp.PreferenceCount; i++)
				{
					initSummary(pGrp.GetPreference(i));
				}
			}
			else
			{
				updatePrefSummary(p);
			}
		}

		//Заполнение стартовыми данными EditTextPreference ListPreference 
		private void updatePrefSummary(Preference p)
		{
			// Any exception in the body is swallowed, and the preference keeps the summary it
			// already had.
			try
			{
				if (p is ListPreference)
				{
					ListPreference listPref = (ListPreference)p;
					// A list preference shows the label of its selected entry.
					p.Summary = listPref.Entry;
				}
				if (p is EditTextPreference)
				{
					EditTextPreference editTextPref = (EditTextPreference)p;
					if (p.Key == "WebPassword")
					{
						// Besides setting summaries, this method copies some values into App
						// fields. It runs at startup through initSummary and after each change.
						App.WebPassword = editTextPref.Text.Trim();
					}

					if (p.Key == "PinCode") //Пишем серийный номер
					{
						p.Title = "Пин-код количества сотрудников (DeviceID: " + App.DeviceID + ")";
						string it = (App.UCount == 0) ? "10" : (App.UCount == 1) ? "25" : (App.UCount == 2) ? "50" : (App.UCount == 3) ? "без ограничений" : "10";
						p.Summary = "Текущее ограничение: " + it;
						// Returns early so the pin code value itself never becomes the summary.
						return;
					}

					//Сохранение в преференсы ограничения количества записей для экспорта
					if (p.Key == "KeepRowsCount")
					{
						long KeepRowsCount;
						// Non-numeric input resets to 100000, and numbers below 1000 are raised to
						// 1000. For example, 500 becomes 1000 while 5000 is kept.
						bool IsParse = Int64.TryParse(editTextPref.Text.Trim(), out KeepRowsCount);
						if (!IsParse)
						{
							editTextPref.Text = "100000";
						}
						else
						{
							if (KeepRowsCount < 1000)
							{
								editTextPref.Text = "1000";
							}
						}
						App.KeepRowsCount = editTextPref.Text.Trim();
					}

					if (p.Key == "DeviceName")
					{
						// The characters handled by ReplaceChars become spaces before the name is
						// stored, so a/b:c becomes "a b c".
						editTextPref.Text = ReplaceChars(editTextPref.Text.Trim());
						App.DeviceName = editTextPref.Text.Trim();
					}

					if (string.IsNullOrEmpty(editTextPref.Text))
					{
						// An empty value falls back to the summary recorded from XML. If the key
						// is absent, FirstOrDefault yields a default pair whose Value is null.
						p.Summary = _listSummaries.FirstOrDefault(x => x.Key == p.Key).Value;
					}
					else
					{
						// A title containing the Russian word for "password" gets a masked summary
						// instead of the value.
						if (p.Title.ToString().ToLower().Contains("пароль"))
						{
							p.Summary = "******";
						}
						else
						{
							p.Summary = editTextPref.Text;
						}
					}
				}
			}
			catch
			{ }
		}

		/// <summary>
		/// Replaces each of twelve characters (\ / * ? " &gt; &lt; | + [ ] :) with a space. All
		/// other characters are left as they are.
		/// </summary>
		private string ReplaceChars(string instring)
		{
			string outstring;

			outstring = instring;
			outstring = outstring.Replace(@"\", " ");
			outstring = outstring.Replace(@"/", " ");
			outstring = outstring.Replace(@"*", " ");
			outstring = outstring.Replace(@"?", " ");
			outstring = outstring.Replace("\"", " ");
			outstring = outstring.Replace(@">", " ");
			outstring = outstring.Replace(@"<", " ");
			outstring = outstring.Replace(@"|", " ");
			outstring = outstring.Replace(@"+", " ");
			outstring = outstring.Replace(@"[", " ");
			outstring = outstring.Replace(@"]", " ");
			outstring = outstring.Replace(@":", " ");
			return outstring;
		}

		/// <summary>
		/// Creates a new instance of this fragment with the screen's key under "rootKey". It
		/// replaces this fragment in its container and is added to the back stack, so Back returns
		/// here.
		/// </summary>
		public override void OnNavigateToScreen(PreferenceScreen preferenceScreen)
		{
			FragmentPrefMain nextSubScreen = new FragmentPrefMain();

			// pass the preference screen key from the options to the
			// fragment via a bundle
			Bundle args = new Bundle();
			args.PutString("rootKey", preferenceScreen.Key);
			nextSubScreen.Arguments = args;

			FragmentManager.BeginTransaction()
				.Replace(this.Id, nextSubScreen)
				.AddToBackStack(null)
				.Commit();
		}

		private void SetViewsVisible(SwitchPreferenceCompat _CheckView, Preference _PrefScreenView)
		{
			if (PreferenceManager.GetDefaultSharedPreferences(Activity).GetBoolean(_CheckView.Key, false))
			{
				_CheckView.Checked = true;
				_PrefScreenView.Visible = true;
			}
			else
			{
				_CheckView.Checked = false;
				_PrefScreenView.Visible = false;
			}
		}

		/// <summary>
		/// Turning the web server switch on starts HttpServer.StartServer on a new thread when
		/// App._HttpListener is null, or otherwise restarts the existing listener; turning it off
		/// stops the listener. The email switch aborts any tracked checker thread before starting a
		/// new one and aborts it when switched off. The FTP switch only toggles visibility.
		/// </summary>
		private void SetViewsEventClick(SwitchPreferenceCompat _CheckView, Preference _PrefScreenView)
		{
			_CheckView.PreferenceClick += delegate
			{
				if (_CheckView.Checked)
				{
					_PrefScreenView.Visible = true;
					
					if (_CheckView.Key == "WebServerEnable")
					{
						if (App._HttpListener == null)
						{
							App._ThreadStartWebServer = new System.Threading.Thread(new System.Threading.ThreadStart(() =>
							{
								HttpServer.StartServer();
							}));
							App._ThreadStartWebServer.Start();
						}
						else
						{
							App._HttpListener.Start();
						}
					}
					if (_CheckView.Key == "EmailEnable")
					{
						if (App._ThreadStartEmailServer != null)
						{
							App._ThreadStartEmailServer.Abort();
						}
						App._ThreadStartEmailServer = new System.Threading.Thread(new System.Threading.ThreadStart(() =>
						{
							EmailChecker.StartEmailChecker();
						}));
						App._ThreadStartEmailServer.Start();
					}
				}
				else
				{
					_PrefScreenView.Visible = false;
					if (_CheckView.Key == "WebServerEnable")
					{
						if (App._HttpListener != null)
						{
							App._HttpListener.Stop();
						}
					}
					if (_CheckView.Key == "EmailEnable")
					{
						if (App._ThreadStartEmailServer != null)
						{
							App._ThreadStartEmailServer.Abort();
						}
					}
				}

			};
		}

		/// <summary>
		/// Called for each changed key while registered. FindPreference returns null for keys not
		/// on this screen, and null matches neither type check in updatePrefSummary, so nothing
		/// changes.
		/// </summary>
		public void OnSharedPreferenceChanged(ISharedPreferences sharedPreferences, string key)
		{
			updatePrefSummary(FindPreference(key));
		}
	}
}
