using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using RestSharp;
using WelriBex.Properties;
using WelriBex.UI;
using WelriBexShared;
using Xunit;
using Application = Microsoft.Office.Interop.Outlook.Application;

namespace WelriBex.Tests
{
	public class AddInTests
	{
		public AddInTests() => AddIn.ResetSettings();

		/// <summary>The Explorer window of the host stand-in, with the pane selected appointments show in.</summary>
		private static Form ShowExplorer(Application app, string subject)
		{
			var window = new OutlookHost.ExplorerWindow(app, app.ActiveExplorer());
			window.Show();
			app.ActiveExplorer().Select(app.Appointment(subject));
			return window;
		}

		private static int ServerCode(AppointmentItem at) => Gateway.Instance.Event(new Event { Id = at.GlobalAppointmentID.GuidFromOutlookID() }).code;

		/// <summary>What the server holds for the user under the path, as it was sent.</summary>
		private static JsonNode FromServer(string path)
		{
			var request = new RestRequest(path).AddHeader("Authorization", "Bearer " + AppSettingsClass.ApiKey);
			return JsonNode.Parse(new RestClient(AppSettingsClass.UriBase).Execute(request).Content);
		}

		private static JsonNode OnServer(AppointmentItem at) => FromServer("events/" + at.GlobalAppointmentID.GuidFromOutlookID())["data"];

		[Fact]
		public void StartUp_WithActivationCode_ReachesTheServerAndStoresTheKey()
		{
			using (var server = new TestServer())
			{
				AddIn.Start(server);

				Assert.Equal("", AppSettingsClass.ActivationCode);
				Assert.Equal(AddIn.ActivationCode, AppSettingsClass.ActivationCodeCurrent);
				Assert.NotEqual("", AppSettingsClass.ApiKey);
				Assert.Equal("u-1001", AppSettingsClass.WelriBexUserId);
				Assert.True(Gateway.IsHealthy && Gateway.IsActivated);
				Assert.Equal("Debug", AppSettingsClass.MinimumLogLevel);
			}
		}

		[Fact]
		public void StartUp_WithANewerVersion_ShowsTheUpdateDialogOncePerDay()
		{
			using (var server = new TestServer(data => data["settings"]["LATEST_VERSION"] = "9.9.9.9"))
			{
				AddIn.Start(server);
				var dialogs = System.Windows.Forms.Application.OpenForms.OfType<DialogLauncherForm>().ToList();
				dialogs.ForEach(x => x.Close());
				AddIn.Start(server);

				Assert.Single(dialogs);
				Assert.Empty(System.Windows.Forms.Application.OpenForms.OfType<DialogLauncherForm>());
				Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd HH:mm"), AppSettingsClass.LatestVersionDisplayTime);
			}
		}

		[Fact]
		public void SelectingAnAppointment_ShowsItsPaneWithTheSubstitutesOffered()
		{
			using (var server = new TestServer())
			using (ShowExplorer(AddIn.Start(server), "Customer visit"))
			{
				var pane = AddIn.Pane();

				Assert.Equal("Customer visit", pane.Find<Label>("labelSubject").Text);
				Assert.Equal(new[] { "Ben Carter", "Clara Diaz" }, pane.Find<ComboBox>("comboBoxAvailableSubs").Items.Cast<string>());
				Assert.True(pane.Visible);
			}
		}

		[Fact]
		public void LeadTimeAndSubstituteFromThePane_AreStoredOnTheItemWhenSavedAndClosed()
		{
			using (var server = new TestServer())
			{
				var app = AddIn.Start(server);
				var at = app.Appointment("Customer visit");
				var inspector = at.GetInspector(app);
				var pane = AddIn.Pane();
				pane.Find<ComboBox>("comboBoxLeadTime").SelectedIndex = 2;
				pane.Find<ComboBox>("comboBoxAvailableSubs").SelectedItem = "Clara Diaz";
				var start = pane.Find<DateTimePicker>("dateTimePickerStart");
				var end = pane.Find<DateTimePicker>("dateTimePickerEnd");
				start.Value = at.Start.AddMinutes(-30);
				end.Value = at.Start.AddMinutes(20);
				// The pane's 10-second refresh, with the appointment's window unmoved
				typeof(OlevManager).GetMethod("TimerAppointmentControl_Tick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(OlevManager.GetOlev(at, inspector), new object[] { null, EventArgs.Empty });
				var dirty = pane.Model.IsDirty;
				AddIn.Click(pane.Find<Button>("buttonAddSub"));
				foreach (var minutes in new[] { 30, 45 })
				{
					start.Value = at.Start.AddMinutes(minutes);
					end.Value = at.Start.AddMinutes(minutes + 10);
					AddIn.Click(pane.Find<Button>("buttonAddSub"));
				}
				var offered = (start.Value, end.Value);

				inspector.Close(OlInspectorClose.olSave);

				var stored = at.GetEvent();
				var sub = stored.Substitutes.First();
				Assert.True(dirty);
				Assert.Equal((at.Start.AddMinutes(20), at.Start.AddMinutes(30)), offered);
				Assert.Equal(30, stored.lead_time);
				Assert.Equal((12, at.Start.AddMinutes(-30), at.Start.AddMinutes(20)), (sub.substitute_option_id, sub.start_time, sub.end_time));
				Assert.True(stored.IsWelriBexAppointment);
				Assert.Empty(Globals.ThisAddIn.CustomTaskPanes);
			}
		}

		[Fact]
		public void NewAppointment_GetsTheDefaultValues()
		{
			using (var server = new TestServer())
			{
				var app = AddIn.Start(server);
				AppSettingsClass.LeadTimeDefault = 30;
				AppSettingsClass.RunonTimeDefault = 45;
				AppSettingsClass.IsActiveForAll = false;

				var stored = app.NewAppointment("Planning", DateTime.Today.AddDays(2).AddHours(9)).GetEvent();

				Assert.Equal((30, 45, false, true), (stored.lead_time, stored.run_on_time, stored.welribex_activated, stored.IsWelriBexAppointment == true));
			}
		}

		[Fact]
		public void Sync_SendsChangedAppointmentsAndTheSeriesOnce_AndAnOverlapIsSwitchedOffWithAMessage()
		{
			using (var server = new TestServer())
			{
				var app = AddIn.Start(server);
				AppSettingsClass.GracePeriodForSave = 0;
				var first = app.NewAppointment("Workshop", DateTime.Today.AddDays(1).AddHours(15));
				var second = app.NewAppointment("Call", DateTime.Today.AddDays(1).AddHours(15.5));
				var tentative = app.NewAppointment("Budget talk", DateTime.Today.AddDays(2).AddHours(11));
				tentative.MeetingStatus = OlMeetingStatus.olMeetingReceived;
				tentative.ResponseStatus = OlResponseStatus.olResponseTentative;
				tentative.Save();
				var series = app.Appointment("Daily standup");
				app.ActiveExplorer().Select(series);
				series.Save();
				OlevManager.AddOlev(app.ActiveExplorer(), second, false);

				var shown = AddIn.CloseMessageBoxes(() =>
				{
					TimerManager.RefreshRecurringAppointments();
					TimerManager.RefreshAppointments();
				});
				var synced = series.GetEvent().SyncTime;
				TimerManager.RefreshRecurringAppointments();

				Assert.Equal(200, ServerCode(first));
				Assert.Equal(200, ServerCode(tentative));
				Assert.Equal(2, OnServer(series)["recurrence_pattern"]["Exceptions"].AsArray().Count);
				Assert.Equal(synced, series.GetEvent().SyncTime);
				Assert.True(first.GetEvent().SyncTime > first.CreationTime);
				Assert.True(first.GetEvent().welribex_activated);
				Assert.False(second.GetEvent().welribex_activated);
				Assert.True(second.GetEvent().SyncSuspendedTime > DateTime.Now);
				Assert.StartsWith(Strings.OverlappingMessage, shown.Single());
			}
		}

		[Fact]
		public void DeclinedMeeting_AndDeletedAppointment_AreDeletedOnTheServer()
		{
			using (var server = new TestServer())
			{
				var app = AddIn.Start(server);
				AppSettingsClass.GracePeriodForSave = 0;
				var meeting = app.NewAppointment("Steering", DateTime.Today.AddDays(1).AddHours(8));
				meeting.MeetingStatus = OlMeetingStatus.olMeetingReceived;
				meeting.ResponseStatus = OlResponseStatus.olResponseAccepted;
				meeting.Save();
				var single = app.NewAppointment("Lunch", DateTime.Today.AddDays(1).AddHours(12));
				var selected = app.NewAppointment("Retro", DateTime.Today.AddDays(1).AddHours(16));
				TimerManager.RefreshAppointments();
				Assert.Equal((200, 200), (ServerCode(meeting), ServerCode(single)));

				meeting.ResponseStatus = OlResponseStatus.olResponseDeclined;
				meeting.Save();
				TimerManager.RefreshAppointments();
				app.ActiveExplorer().Select(selected);
				single.Delete();

				Assert.Equal((404, 404), (ServerCode(meeting), ServerCode(app.Session.Stores[1].GetDefaultFolder(OlDefaultFolders.olFolderDeletedItems).Items.OfType<AppointmentItem>().Single())));
				Assert.Equal(200, ServerCode(selected));
			}
		}

		[Fact]
		public void ReadingBackFromTheServer_UpdatesTheActivationFlag()
		{
			using (var server = new TestServer())
			{
				var app = AddIn.Start(server);
				var at = app.NewAppointment("Review", DateTime.Today.AddDays(1).AddHours(17));
				TimerManager.RefreshAppointments();
				var onServer = at.GetEvent();
				onServer.welribex_activated = false;
				Gateway.Instance.Event(onServer, Method.PATCH);

				TimerManager.RefreshAppointmentsFromServer();

				Assert.False(at.GetEvent().welribex_activated);
			}
		}

		[Fact]
		public void ContactSync_SendsTheBatchWithExchangeAddressesResolved_AndMarksTheContacts()
		{
			using (var server = new TestServer())
			{
				var app = AddIn.Start(server);
				var folder = app.Session.GetDefaultFolder(OlDefaultFolders.olFolderContacts);
				var contacts = folder.Items.OfType<ContactItem>().ToList();
				((AppointmentItem)folder.Items.Add(OlItemType.olAppointmentItem)).Save();

				TimerManager.ContactSync(app);
				var marked = contacts.Select(x => x.GetUserProperty<string>(TBUserProperties.LastTbCompletionTime).ToDateTime()).ToList();
				var changed = contacts.Select(x => x.LastModificationTime).ToList();
				TimerManager.ContactSync(app);

				Assert.Equal("ben.carter@welribex.example", (string)FromServer("contacts").AsArray().Single(x => (string)x["full_name"] == "Ben Carter")["email"]);
				Assert.StartsWith("/o=Weldevo", contacts[0].Email1Address);
				Assert.All(marked, x => Assert.True(x > DateTime.Now));
				Assert.Equal(changed, contacts.Select(x => x.LastModificationTime));
			}
		}

		[Fact]
		public void RibbonButton_FollowsActivationAndHealth()
		{
			using (var server = new TestServer())
			{
				var app = AddIn.Start(server);
				var explorer = app.ActiveExplorer();
				var at = app.NewAppointment("Interview", DateTime.Today.AddDays(3).AddHours(11));
				explorer.Select(at);
				var ribbon = RibbonWelriBex.Instance;
				var control = new RibbonControl(explorer);

				Assert.Equal(Strings.Active, ribbon.ButtonT_GetLabel(control));
				Assert.Same(ResourceContainer.Instance.ImageActive, ribbon.ButtonT_GetImage(control));
				AddIn.Pane().Find<CheckBox>("checkBoxActiveForThis").Checked = false;
				Assert.Equal(Strings.Inactive, ribbon.ButtonT_GetLabel(control));
				var inspector = app.NewAppointment("Lunch", DateTime.Today.AddDays(3).AddHours(13)).GetInspector(app);
				Assert.Equal(Strings.Active, ribbon.ButtonT_GetLabel(new RibbonControl(inspector)));
				Assert.Equal(Strings.Inactive, ribbon.ButtonT_GetLabel(control));
				server.Dispose();
				Gateway.Instance.HealthReadiness();
				Assert.Equal(Strings.NoCon, ribbon.ButtonT_GetLabel(control));
				Assert.Same(ResourceContainer.Instance.ImageError, ribbon.ButtonT_GetImage(control));
			}
		}

		private class RibbonControl : IRibbonControl
		{
			public RibbonControl(object context) { Context = context; }
			public string Id => "ButtonT";
			public object Context { get; }
			public string Tag => "";
		}

		[Fact]
		public void ActivationForm_ShowsTheErrorForAWrongCode_AndActivatesWithTheRightOne()
		{
			using (new TestServer())
			using (var form = new AdvancedSettingsForm(true))
			{
				Gateway.IsActivated = false;
				form.Find<TextBox>("textBoxActivationCode").Text = "WB-WRONG";
				AddIn.Click(form.Find<Button>("buttonActivate"));
				var error = form.Find<Label>("labelActivationCodeError").Text;
				form.Find<TextBox>("textBoxActivationCode").Text = AddIn.ActivationCode;
				AddIn.Click(form.Find<Button>("buttonActivate"));

				Assert.Equal(Strings.ActivationCodeErrorText, error);
				Assert.Equal(Strings.ActivationCodeSuccessText, form.Find<Label>("labelActivationCodeError").Text);
				Assert.Equal(Strings.ActivatedText, form.Find<Label>("labelActivationCodeActivated").Text);
				Assert.Equal(AddIn.ActivationCode, AppSettingsClass.ActivationCodeCurrent);
				Assert.True(Gateway.IsActivated);
				Assert.Single(form.Find<TabControl>("tabControlAdvancedSettings").TabPages);
			}
		}

		[Fact]
		public void AboutDialog_FallsBackToItsOfflinePanel()
		{
			using (new TestServer())
			using (var form = new DialogLauncherForm(DialogLauncherFormPage.Default))
			{
				form.Show();
				AddIn.Pump(() => form.Find<Panel>("panelOffline").Visible && !form.Find<Control>("webView").Visible);

				Assert.True(form.Find<Panel>("panelOffline").Visible);
				Assert.Equal(Strings.DialogLauncher_Text, form.Find<Label>("labelRelease").Text);
			}
		}

		[Fact]
		public void CleanUp_DeletesLogsAndQueuedRequestsOlderThanFourteenDays()
		{
			var logs = Path.Combine(AppSettingsClass.AppDataPath, "Logs");
			Directory.CreateDirectory(logs);
			var old = new[] { Path.Combine(logs, "WelriBex_old.log"), Path.Combine(AppSettingsClass.AppDataPath, "QueuedRequests_old.txt") };
			var recent = Path.Combine(logs, "WelriBex_recent.log");
			foreach (var file in old.Append(recent)) File.WriteAllText(file, "");
			foreach (var file in old) File.SetLastWriteTime(file, DateTime.Now.AddDays(-15));
			File.SetLastWriteTime(recent, DateTime.Now.AddDays(-13));

			TimerManager.CleanUp();

			Assert.False(old.Any(File.Exists));
			Assert.True(File.Exists(recent));
		}
	}
}
