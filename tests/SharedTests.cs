/*
 * Covers the shared library in three parts: AppSettingsClass values backed by the registry or
 * bound from configuration, the Event record stored as user properties on Outlook appointment
 * items, and Gateway, the HTTP client to the server. Gateway tests cover activation, health
 * tracking, the server's validation responses and an offline request queue. Settings and gateway
 * state are static and shared with the other test classes, so several tests put back the values
 * they change. Gateway calls that need a server run inside a TestServer's lifetime, which also
 * points UriBase at it.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;
using RestSharp;
using WelriBexShared;
using Xunit;

namespace WelriBex.Tests
{
	public class SettingsTests
	{
		[Fact]
		public void RegistryValues_RoundTrip_WithDefaultsWrittenOnFirstRead()
		{
			// Clears the registry key so the first read of LeadTimeDefault finds nothing and falls
			// back to 15.
			AddIn.ResetSettings();
			int raised = 0;
			EventHandler handler = (s, e) => raised++;

			// Reading the default also writes it back: the key holds "15" afterwards, although it
			// was never set.
			Assert.Equal(15, AppSettingsClass.LeadTimeDefault);
			AppSettingsClass.RunonTimeDefault = 45;
			AppSettingsClass.ExcludedCalendar = new List<string> { @"\\Archive\Calendar", "Archive" };
			AppSettingsClass.IsActiveChangedForAll += handler;
			// Only this change runs with the handler attached, so a count of 1 shows this one
			// change raised the event once.
			AppSettingsClass.IsActiveForAll = false;
			AppSettingsClass.IsActiveChangedForAll -= handler;

			using (var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Weldevo\WelriBex"))
			{
				// Values are kept as registry strings, not DWORDs.
				Assert.Equal("15", key.GetValue("LeadTimeDefault"));
				Assert.Equal("45", key.GetValue("RunonTimeDefault"));
			}
			// A list mixing a backslash path and a plain name reads back unchanged and in order.
			Assert.Equal(new[] { @"\\Archive\Calendar", "Archive" }, AppSettingsClass.ExcludedCalendar);
			Assert.False(AppSettingsClass.IsActiveForAll);
			Assert.Equal(1, raised);
		}

		[Fact]
		public void AppSettingsSection_BindsTheStaticValues()
		{
			var file = Path.GetTempFileName();
			File.WriteAllText(file, "{\"AppSettings\":{\"UriBase\":\"http://127.0.0.1:1/api/\",\"ContactSyncBatchSize\":7,\"SyncOnlyChangedContacts\":false}}");

			// Binding sets the static properties; the instance Get creates is discarded.
			new ConfigurationBuilder().AddJsonFile(file).Build().GetSection("AppSettings").Get<AppSettingsClass>();

			Assert.Equal("http://127.0.0.1:1/api/", AppSettingsClass.UriBase);
			Assert.Equal(7, AppSettingsClass.ContactSyncBatchSize);
			Assert.False(AppSettingsClass.SyncOnlyChangedContacts);
			// Puts back values that would otherwise leak into later tests through the static
			// state.
			AppSettingsClass.ContactSyncBatchSize = 50;
			AppSettingsClass.SyncOnlyChangedContacts = true;
		}

		[Fact]
		public void ServerSettings_KeepWhatTheServerLeavesOut()
		{
			// A null DTO and a DTO with only LATEST_VERSION set must both leave the log level as
			// it was, so only supplied fields overwrite.
			var level = AppSettingsClass.MinimumLogLevel;

			AppSettingsClass.SetServerSettings(null);
			AppSettingsClass.SetServerSettings(new ServerSettingsDto { LATEST_VERSION = "2.0.0.0" });

			Assert.Equal(level, AppSettingsClass.MinimumLogLevel);
			Assert.Equal("2.0.0.0", AppSettingsClass.LatestVersion);
			AppSettingsClass.LatestVersion = "0.0.0.0";
		}
	}

	public class EventTests
	{
		/// <summary>
		/// Reloads the mailbox file beside the test assembly on every call.
		/// </summary>
		private static Application Mailbox() => Microsoft.Office.Interop.Outlook.Mailbox.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mailbox.json"));

		[Fact]
		public void Event_StoredOnTheItem_IsReadBack_WithOneSave()
		{
			var at = Mailbox().Appointment("Customer visit");
			var sub = new SubstituteTime { substitute_option_id = 11, full_name = "Ben Carter", start_time = at.Start, end_time = at.Start.AddMinutes(30) };
			var synced = DateTime.Now;
			var ev = new Event(at) { welribex_activated = true, lead_time = 30, run_on_time = 15, IsWelriBexAppointment = true, Substitutes = new List<SubstituteTime> { sub }, SyncTime = synced, LastEvent = "{}" };
			var writes = new List<bool>();
			((ItemEvents_10_Event)at).Write += (ref bool cancel) => writes.Add(AppointmentItemExtensions.IsUserPropertyUpdating);

			at.UpdateEvent(ev);
			var back = at.GetEvent();

			Assert.Equal(new[] { true }, writes);
			Assert.False(AppointmentItemExtensions.IsUserPropertyUpdating);
			Assert.True(back.welribex_activated && back.IsWelriBexAppointment == true);
			Assert.Equal((30, 15), (back.lead_time, back.run_on_time));
			// A substitute prints as its name, a colon, then start and end in 24-hour HH:mm.
			Assert.Equal("Ben Carter: " + sub.start_time.ToString("HH:mm") + " - " + sub.end_time.ToString("HH:mm"), back.Substitutes.Single().ToString());
			Assert.Equal(synced, back.SyncTime);
			Assert.Null(back.SyncSuspendedTime);
			Assert.Equal("{}", back.LastEvent);
			// A fresh Event built from the item does not carry the stored SyncTime.
			Assert.Null(new Event(at).SyncTime);
			Assert.Equal(at.GlobalAppointmentID.GuidFromOutlookID(), back.Id);
		}

		[Fact]
		public void ActivationFlag_IsOneValueUnderBothNames()
		{
			var at = Mailbox().Appointment("Customer visit");

			// TBIsActiveForThis and welribex_activated address one stored value, so a write
			// through either name is seen through the other.
			at.UpdateUserProperty(TBUserProperties.TBIsActiveForThis, true);
			Assert.True(at.GetEvent().welribex_activated);
			at.UpdateUserProperty(TBUserProperties.welribex_activated, false);
			Assert.False(at.GetUserProperty<bool>(TBUserProperties.TBIsActiveForThis));
		}

		[Fact]
		public void RecurrencePattern_CarriesTheSeriesAndItsExceptions()
		{
			var at = Mailbox().Appointment("Daily standup");
			var ev = new Event(at, true);

			Assert.True(ev.LoadRecurrencePattern(at));

			// The series ends nine days after its first day. Its one moved occurrence starts two
			// days in at 09:30, and its deleted occurrence carries no event.
			Assert.Equal(at.Start.Date.AddDays(9), ev.recurrence_pattern.PatternEndDate);
			Assert.False(ev.recurrence_pattern.NoEndDate);
			var moved = ev.recurrence_pattern.Exceptions.Single(x => !x.Deleted);
			Assert.Equal(at.Start.Date.AddDays(2).AddHours(9.5), moved.EventX.start_time);
			Assert.Null(ev.recurrence_pattern.Exceptions.Single(x => x.Deleted).EventX);
		}

		[Fact]
		public void DeletedItem_HasNoEvent_AndIdsMapToStableGuids()
		{
			var at = Mailbox().Appointment("Dentist");
			var id = at.GlobalAppointmentID;

			at.Delete();

			// A deleted item's properties can no longer be read, and GetEvent returns null instead
			// of throwing.
			Assert.False(at.CanAccessProperty());
			Assert.Null(at.GetEvent());
			// The same ID always gives the same GUID, and appending one character gives a
			// different one; null maps to an empty string.
			Assert.Equal(id.GuidFromOutlookID(), id.GuidFromOutlookID());
			Assert.NotEqual(id.GuidFromOutlookID(), (id + "0").GuidFromOutlookID());
			Assert.Equal("", ((string)null).GuidFromOutlookID());
		}
	}

	public class GatewayTests
	{
		/// <summary>
		/// One-hour event with 15-minute lead and run-on, so its window runs from start minus 15
		/// minutes to end plus 15 minutes.
		/// </summary>
		private static Event EventAt(DateTime start, bool active = true, params SubstituteTime[] subs) =>
			new Event { Id = Guid.NewGuid().ToString(), Subject = "Test", start_time = start, end_time = start.AddHours(1), lead_time = 15, run_on_time = 15, welribex_activated = active, Substitutes = subs.ToList() };

		private static void Activate()
		{
			// Clears the key before requesting a new one, so the result never depends on a key
			// left by an earlier test.
			AppSettingsClass.ApiKey = "";
			AppSettingsClass.ApiKey = Gateway.Instance.GetApiKey(AddIn.ActivationCode);
		}

		[Fact]
		public void Activation_GoodCodeGivesTheUsersKey_BadCodeNone()
		{
			using (new TestServer())
			{
				AppSettingsClass.ApiKey = "";
				// An unknown code yields an empty key, and a health check without a key leaves the
				// gateway not activated.
				Assert.Equal("", Gateway.Instance.GetApiKey("WB-NOT-A-CODE"));
				Gateway.Instance.HealthReadiness();
				Assert.False(Gateway.IsActivated);

				Activate();
				Gateway.Instance.HealthReadiness();

				// The key is a JWT whose subject is the user ID that the server data links to this
				// code.
				Assert.Equal("u-1001", new JwtSecurityTokenHandler().ReadJwtToken(AppSettingsClass.ApiKey).Subject);
				Assert.True(Gateway.IsActivated && Gateway.IsHealthy);
			}
		}

		[Fact]
		public void HealthChanged_IsRaisedWhenTheServerGoesAway()
		{
			int raised = 0;
			EventHandler handler = (s, e) => raised++;
			using (new TestServer())
			{
				Activate();
				Gateway.Instance.HealthReadiness();
			}
			// The server is gone here. Two failed checks raise HealthChanged once, so only the
			// switch from healthy to unhealthy raises it.
			Gateway.HealthChanged += handler;
			Gateway.Instance.HealthReadiness();
			Gateway.Instance.HealthReadiness();
			Gateway.HealthChanged -= handler;

			Assert.False(Gateway.IsHealthy);
			Assert.Equal(1, raised);
		}

		[Fact]
		public void Events_AreStored_RefusedAsTheServerRules_ReadAndDeleted()
		{
			using (new TestServer())
			{
				Activate();
				var start = DateTime.Today.AddDays(3).AddHours(10);
				var ev = EventAt(start);
				// Covers exactly start minus 15 to end plus 15, the widest span the window allows.
				var sub = new SubstituteTime { substitute_option_id = 11, full_name = "Ben Carter", start_time = start.AddMinutes(-15), end_time = start.AddMinutes(75) };
				ev.Substitutes.Add(sub);

				Assert.Equal(200, Gateway.Instance.Event(ev, Method.PATCH).code);
				// Each call tests one server rule. An active event overlapping the stored one gets
				// 409. A substitute starting 16 minutes before a 15-minute lead gets 422, with a
				// reason naming the substitute. An unknown substitute option gets 400. An inactive
				// event at the same time as the stored one is accepted.
				var overlap = Gateway.Instance.Event(EventAt(start.AddMinutes(30)), Method.PATCH);
				var window = Gateway.Instance.Event(EventAt(start.AddDays(1), true, new SubstituteTime { substitute_option_id = 11, full_name = "Ben Carter", start_time = start.AddDays(1).AddMinutes(-16), end_time = start.AddDays(1) }), Method.PATCH);
				var unknown = Gateway.Instance.Event(EventAt(start.AddDays(2), true, new SubstituteTime { substitute_option_id = 99, start_time = start.AddDays(2), end_time = start.AddDays(2) }), Method.PATCH);
				var inactive = Gateway.Instance.Event(EventAt(start, false), Method.PATCH);
				var read = Gateway.Instance.Event(ev);
				// After DELETE the same event reads back as 404.
				var deleted = Gateway.Instance.Event(ev, Method.DELETE);
				var gone = Gateway.Instance.Event(ev);

				Assert.Equal((409, "HTTP_CONFLICT"), (overlap.code, overlap.message));
				Assert.Equal((422, "HTTP_VALIDATION_EXCEPTION"), (window.code, window.message));
				Assert.Contains("substitute Ben Carter", window.reasons.ToString());
				Assert.Equal((400, "HTTP_BAD_REQUEST"), (unknown.code, unknown.message));
				Assert.StartsWith("Substitute ", unknown.details);
				Assert.Equal(200, inactive.code);
				Assert.True(read.data.participants.Single().welribex_activated);
				Assert.Equal(200, deleted.code);
				Assert.Equal(404, gone.code);
			}
		}

		[Fact]
		public void WithoutKey_NothingIsSent()
		{
			AppSettingsClass.ApiKey = "";

			// No server runs here; with an empty key the gateway answers -2 itself for both events
			// and contacts.
			var response = Gateway.Instance.Event(EventAt(DateTime.Today), Method.PATCH);

			Assert.Equal((-2, "Gateway not activated"), (response.code, response.details));
			Assert.Equal(-2, Gateway.Instance.Contacts(new ContactDto(new ContactItem[0])).code);
		}

		[Fact]
		public void RequestWithoutConnection_IsQueued_AndSentOnceTheServerIsUp()
		{
			Directory.CreateDirectory(AppSettingsClass.AppDataPath);
			// Starts with no queue files so the counts below see only this test's request.
			foreach (var file in Directory.GetFiles(AppSettingsClass.AppDataPath, "QueuedRequests*.txt")) File.Delete(file);
			using (new TestServer()) Activate();
			// A port nothing listens on, so the PATCH cannot connect.
			var port = TestServer.FreePort();
			AppSettingsClass.UriBase = $"http://127.0.0.1:{port}/api/";
			var ev = EventAt(DateTime.Today.AddDays(5).AddHours(9));

			// Code 0 marks a request that could not be sent and was written to a queue file.
			// Processing it while the server is still down keeps the file.
			Assert.Equal(0, Gateway.Instance.Event(ev, Method.PATCH).code);
			Assert.Single(Directory.GetFiles(AppSettingsClass.AppDataPath, "QueuedRequests*.txt"));
			Gateway.Instance.ProcessQueuedRequests();
			Assert.Single(Directory.GetFiles(AppSettingsClass.AppDataPath, "QueuedRequests*.txt"));

			using (new TestServer(port: port))
			{
				// Once a server listens on the same port, processing sends the queued PATCH and
				// deletes the file, and the event can then be read back.
				Gateway.Instance.ProcessQueuedRequests();

				Assert.Empty(Directory.GetFiles(AppSettingsClass.AppDataPath, "QueuedRequests*.txt"));
				Assert.Equal(200, Gateway.Instance.Event(ev).code);
			}
		}
	}
}
