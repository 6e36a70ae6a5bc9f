/*
 * Event is the server's view of an appointment, built from an AppointmentItem. It holds the
 * Outlook fields, the WelriBex values read back from user properties and, with loadX, the sync
 * state and the recurrence pattern. The lowercase properties follow the server's JSON names and
 * are what Gateway sends on PATCH. The Pascal-case ones such as RecurrenceState and SyncTime are
 * serialized as well, since none is marked ignored. Substitutes caches the server's offered
 * substitutes in a static instance, loaded on first read or ahead of time by InitializeAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Microsoft.Office.Interop.Outlook;

namespace WelriBexShared
{
	/// <summary>
	/// An appointment as the WelriBex server knows it: the Outlook fields, the WelriBex values stored on
	/// the item's user properties and, with loadX, the recurrence pattern and the sync state (last sync,
	/// suspension, last sent copy).
	/// </summary>
	public class Event
	{
		public Event()
		{
		}

		public Event(AppointmentItem at, bool loadX = false)
		{
			// Id is derived from GlobalAppointmentID, so it stays the same while that ID does and
			// is empty when the ID is empty.
			Id = at.GlobalAppointmentID.GuidFromOutlookID();
			Subject = at.Subject;
			start_time = at.Start;
			end_time = at.End;
			all_day_event = at.AllDayEvent;
			RecurrenceState = at.RecurrenceState;
			MeetingStatus = at.MeetingStatus;
			ResponseStatus = at.ResponseStatus;
			// The user counts as organizer when the item is no meeting or when they organized it;
			// a meeting whose ResponseStatus is olResponseAccepted gives false.
			organizer = at.MeetingStatus == OlMeetingStatus.olNonMeeting || at.ResponseStatus == OlResponseStatus.olResponseOrganized;

			IsWelriBexAppointment = at.GetUserProperty<bool?>(TBUserProperties.TBIsWelriBexAppointment);
			// Missing properties fall back to false and 0, while IsWelriBexAppointment stays null
			// so that "never stored" can be told apart.
			welribex_activated = at.GetUserProperty<bool?>(TBUserProperties.welribex_activated) ?? false;
			lead_time = at.GetUserProperty<int?>(TBUserProperties.TBLeadTime) ?? 0;
			run_on_time = at.GetUserProperty<int?>(TBUserProperties.TBRunonTime) ?? 0;
			var substitutes = at.GetUserProperty<string>(TBUserProperties.TBSubstitutes);
			// An empty or missing text gives an empty list; text that is not valid JSON makes the
			// constructor throw.
			Substitutes = substitutes.IsNullOrEmpty() ? new List<SubstituteTime>() : System.Text.Json.JsonSerializer.Deserialize<List<SubstituteTime>>(substitutes);

			if (loadX)
			{
				SyncTime = at.GetUserProperty<DateTime?>(TBUserProperties.LastSyncTime);
				SyncSuspendedTime = at.GetUserProperty<DateTime?>(TBUserProperties.SyncSuspendedUntil);
				LastEvent = at.GetUserProperty<string>(TBUserProperties.LastEvent);
				LoadRecurrencePattern(at);
			}
		}

		[JsonPropertyName("id")] public string Id { get; set; }
		[JsonPropertyName("subject")] public string Subject { get; set; }
		public DateTime start_time { get; set; }
		public DateTime end_time { get; set; }
		public bool all_day_event { get; set; }
		public bool welribex_activated { get; set; }
		public int lead_time { get; set; }
		public int run_on_time { get; set; }
		[JsonPropertyName("substitutes")] public List<SubstituteTime> Substitutes { get; set; } = new List<SubstituteTime>();
		public bool organizer { get; set; }
		public EventRecurrencePattern recurrence_pattern { get; set; }

		public bool? IsWelriBexAppointment { get; set; }
		public OlRecurrenceState RecurrenceState { get; set; }
		public OlMeetingStatus MeetingStatus { get; set; }
		public OlResponseStatus ResponseStatus { get; set; }
		public DateTime? SyncTime { get; set; }
		public DateTime? SyncSuspendedTime { get; set; }
		public string LastEvent { get; set; }

		/// <summary>
		/// Reads the series and its exceptions, an empty pattern for a single appointment; false when Outlook
		/// cannot give the pattern yet.
		/// </summary>
		public bool LoadRecurrencePattern(AppointmentItem at)
		{
			try
			{
				if (!at.IsRecurring || at.RecurrenceState != OlRecurrenceState.olApptMaster)
				{
					// A plain appointment gets an empty pattern; an occurrence or exception of a
					// series gets null, because only the master is read for the pattern.
					recurrence_pattern = at.IsRecurring ? null : new EventRecurrencePattern();
					return true;
				}
				var pattern = at.GetRecurrencePattern();
				recurrence_pattern = new EventRecurrencePattern
				{
					recurrence_type = pattern.RecurrenceType.ToString(),
					interval = pattern.Interval,
					PatternStartDate = pattern.PatternStartDate,
					PatternEndDate = pattern.PatternEndDate,
					NoEndDate = pattern.NoEndDate,
					Exceptions = pattern.Exceptions.Select(x => new RecurrenceException
					{
						OriginalDate = x.OriginalDate,
						Deleted = x.Deleted,
						EventX = x.Deleted ? null : new Event(x.AppointmentItem),
					}).ToList(),
				};
				return true;
			}
			catch (System.Exception ex)
			{
				// On any failure recurrence_pattern keeps its earlier value, because it is
				// assigned only after the whole pattern has been built.
				Serilog.Log.Debug(ex, "LoadRecurrencePattern");
				return false;
			}
		}
	}

	public class EventRecurrencePattern
	{
		public string recurrence_type { get; set; }
		public int interval { get; set; }
		public DateTime PatternStartDate { get; set; }
		public DateTime PatternEndDate { get; set; }
		public bool? NoEndDate { get; set; }
		public List<RecurrenceException> Exceptions { get; set; } = new List<RecurrenceException>();
	}

	public class RecurrenceException
	{
		public DateTime OriginalDate { get; set; }
		public bool Deleted { get; set; }
		public Event EventX { get; set; }
	}

	/// <summary>A substitute taking over the appointment for a time window.</summary>
	public class SubstituteTime
	{
		public int substitute_option_id { get; set; }
		public string full_name { get; set; }
		public DateTime start_time { get; set; }
		public DateTime end_time { get; set; }

		/// <summary>
		/// Only hours and minutes are shown, without the date.
		/// </summary>
		public override string ToString() => $"{full_name}: {start_time:HH:mm} - {end_time:HH:mm}";
	}

	/// <summary>Someone the server offers as a substitute.</summary>
	public class Substitute
	{
		public int id { get; set; }
		public string full_name { get; set; }
	}

	/// <summary>The substitutes the server offers this user, loaded on first use.</summary>
	public class Substitutes : List<Substitute>
	{
		private static Substitutes _instance;

		/// <summary>
		/// The first read loads synchronously from the server, unless InitializeAsync has already
		/// set the instance.
		/// </summary>
		public static Substitutes Instance => _instance ??= Load();

		/// <summary>
		/// Runs Load on a pool thread and replaces the instance with the result, so calling it
		/// again refreshes the list.
		/// </summary>
		public static System.Threading.Tasks.Task InitializeAsync() => System.Threading.Tasks.Task.Run(() => _instance = Load());

		private static Substitutes Load()
		{
			var list = new Substitutes();
			// A failed request gives an empty list, which is still cached, so later reads of
			// Instance do not retry.
			list.AddRange(Gateway.Instance.GetSubstitutes() ?? new List<Substitute>());
			return list;
		}
	}

	public enum DialogLauncherFormPage
	{
		Default,
		Update,
	}
}
