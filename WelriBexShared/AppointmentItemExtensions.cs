/*
 * Stores and reads WelriBex's values as Outlook user properties on appointments and contacts,
 * under the names in TBUserProperties. Appointment writes go through Saving, which sets
 * IsUserPropertyUpdating around the property writes and one Save, so Write handlers can tell these
 * saves apart. Contact writes leave saving to the caller. Set picks the Outlook property type from
 * the value's runtime type and creates the property on first write. Get converts the stored value
 * back, and gives default when the property is missing.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Office.Interop.Outlook;

namespace WelriBexShared
{
	/// <summary>The names of the user properties WelriBex keeps on appointments and contacts.</summary>
	public static class TBUserProperties
	{
		public const string TBIsActiveForThis = "TBIsActiveForThis";
		/// <summary>The server's name for the same flag.</summary>
		public const string welribex_activated = TBIsActiveForThis;
		public const string TBIsWelriBexAppointment = "TBIsWelriBexAppointment";
		public const string TBLeadTime = "TBLeadTime";
		public const string TBRunonTime = "TBRunonTime";
		public const string TBSubstitutes = "TBSubstitutes";
		public const string TBIsOccurrenceLocked = "TBIsOccurrenceLocked";
		public const string TBGaid = "TBGaid";
		public const string LastSyncTime = "TBLastSyncTime";
		public const string SyncSuspendedUntil = "TBSyncSuspendedUntil";
		public const string LastEvent = "TBLastEvent";
		public const string LastTbCompletionTime = "TBLastCompletionTime";
	}

	public static class AppointmentItemExtensions
	{
		/// <summary>Set while our own user-property writes save the item, so its Write handlers stand back.</summary>
		public static bool IsUserPropertyUpdating { get; set; }

		public static bool CanAccessProperty(this AppointmentItem at)
		{
			if (at == null) return false;
			try
			{
				// Reading Subject is the probe: if that COM call throws, the item counts as
				// unreadable.
				_ = at.Subject;
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// loadX is true, so the returned Event also carries the sync state and the recurrence
		/// pattern; null when the item cannot be read.
		/// </summary>
		public static Event GetEvent(this AppointmentItem at) => at.CanAccessProperty() ? new Event(at, loadX: true) : null;

		/// <summary>Stores the event's WelriBex values and sync state on the item and saves it once.</summary>
		public static void UpdateEvent(this AppointmentItem at, Event ev)
		{
			Saving(at, () =>
			{
				// A missing IsWelriBexAppointment is stored as false, so after one update the
				// property exists as olYesNo.
				Set(at.UserProperties, TBUserProperties.TBIsWelriBexAppointment, ev.IsWelriBexAppointment ?? false);
				Set(at.UserProperties, TBUserProperties.welribex_activated, ev.welribex_activated);
				Set(at.UserProperties, TBUserProperties.TBLeadTime, ev.lead_time);
				Set(at.UserProperties, TBUserProperties.TBRunonTime, ev.run_on_time);
				// The substitutes are kept as one JSON text property, which Event's constructor
				// deserializes back.
				Set(at.UserProperties, TBUserProperties.TBSubstitutes, JsonSerializer.Serialize(ev.Substitutes));
				Set(at.UserProperties, TBUserProperties.LastSyncTime, ev.SyncTime);
				Set(at.UserProperties, TBUserProperties.SyncSuspendedUntil, ev.SyncSuspendedTime);
				Set(at.UserProperties, TBUserProperties.LastEvent, ev.LastEvent);
			});
		}

		/// <summary>
		/// Each call saves the item, so several calls in a row mean several saves; UpdateEvent
		/// instead batches its writes into a single save.
		/// </summary>
		public static void UpdateUserProperty(this AppointmentItem at, string name, object value) => Saving(at, () => Set(at.UserProperties, name, value));

		/// <summary>The caller saves the contact.</summary>
		public static void UpdateUserProperty(this ContactItem contact, string name, object value) => Set(contact.UserProperties, name, value);

		public static T GetUserProperty<T>(this AppointmentItem at, string name) => Get<T>(at.UserProperties, name);

		public static T GetUserProperty<T>(this ContactItem contact, string name) => Get<T>(contact.UserProperties, name);

		public static bool IsExcludedCalendar(this AppointmentItem at)
		{
			try
			{
				var parent = at.Parent;
				// When the parent is itself an appointment, the folder is looked up one level
				// further up, on that appointment's Parent.
				var folder = parent as MAPIFolder ?? (parent as AppointmentItem)?.Parent as MAPIFolder;
				return folder != null && Utils.IsExcludedFolder(folder, AppSettingsClass.ExcludedCalendar);
			}
			catch
			{
				// Any COM failure while walking the parents counts as not excluded.
				return false;
			}
		}

		/// <summary>Stamps the item with its GlobalAppointmentID, once.</summary>
		public static void AddGaid(this AppointmentItem at)
		{
			// Comparing first keeps an item that is already stamped from being saved again; a null
			// GlobalAppointmentID with no stored property compares equal, so nothing is written.
			if (at.GetUserProperty<string>(TBUserProperties.TBGaid) != at.GlobalAppointmentID)
				at.UpdateUserProperty(TBUserProperties.TBGaid, at.GlobalAppointmentID);
		}

		public static void ReleaseComObject(this object item)
		{
			// Only COM wrappers are released; null and plain .NET objects pass through.
			if (item != null && Marshal.IsComObject(item))
				Marshal.ReleaseComObject(item);
		}

		private static void Saving(AppointmentItem at, Action write)
		{
			IsUserPropertyUpdating = true;
			try
			{
				write();
				at.Save();
			}
			finally
			{
				// Resetting the flag in finally means a write or Save that throws does not leave
				// the handlers standing back.
				IsUserPropertyUpdating = false;
			}
		}

		private static void Set(UserProperties properties, string name, object value)
		{
			// Only bool, int and DateTime get typed properties; strings, null and anything else
			// become olText. For example, lead_time 15 is stored as olNumber.
			var type = value switch
			{
				bool _ => OlUserPropertyType.olYesNo,
				int _ => OlUserPropertyType.olNumber,
				DateTime _ => OlUserPropertyType.olDateTime,
				_ => OlUserPropertyType.olText,
			};
			(properties.Find(name) ?? properties.Add(name, type)).Value = value;
		}

		private static T Get<T>(UserProperties properties, string name)
		{
			var value = properties.Find(name)?.Value;
			if (value == null) return default;
			// ChangeType cannot target Nullable, so Get<int?> converts to int and the boxed result
			// unboxes to int?. A missing property gives default, which is null for the nullable
			// types.
			return (T)Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture);
		}
	}
}
