// Part of the Outlook stand-in: builds the mailbox (stores, calendar and contact folders, appointments,
// contacts and the address directory) from a JSON file. Days are counted from today, so a sample
// stays current. The shape is the one of Host/mailbox.json.
using System;
using System.IO;
using System.Text.Json;

namespace Microsoft.Office.Interop.Outlook
{
	public static class Mailbox
	{
		public static Application Load(string path) => Parse(File.ReadAllText(path));

		public static Application Parse(string json)
		{
			var app = new Application();
			var root = JsonDocument.Parse(json).RootElement;
			foreach (var entry in Array(root, "directory"))
				app.Session.Directory.Add(new AddressEntry
				{
					Name = Text(entry, "name"),
					Address = Text(entry, "address"),
					Type = Text(entry, "type") ?? "SMTP",
					PrimarySmtpAddress = Text(entry, "smtp"),
				});
			foreach (var s in Array(root, "stores"))
			{
				var store = app.Session.Stores.Add(Text(s, "name"));
				var calendar = store.GetDefaultFolder(OlDefaultFolders.olFolderCalendar);
				foreach (var name in Array(s, "folders"))
					calendar.Folders.Add(name.GetString());
				foreach (var a in Array(s, "calendar"))
					AddAppointment(calendar, a);
				foreach (var c in Array(s, "contacts"))
				{
					var contact = (ContactItem)store.GetDefaultFolder(OlDefaultFolders.olFolderContacts).Items.Add(OlItemType.olContactItem);
					contact.Load("FullName", Text(c, "fullName"));
					contact.Load("Subject", Text(c, "fullName"));
					contact.Load("CompanyName", Text(c, "company"));
					contact.Load("Email1Address", Text(c, "email"));
					contact.Load("Email1AddressType", Text(c, "emailType") ?? "SMTP");
					contact.Load("Email1DisplayName", Text(c, "fullName"));
					contact.Load("BusinessTelephoneNumber", Text(c, "phone"));
					contact.Stored();
				}
			}
			app.Explorers.Add(app.Session.GetDefaultFolder(OlDefaultFolders.olFolderCalendar));
			return app;
		}

		private static void AddAppointment(MAPIFolder calendar, JsonElement a)
		{
			var item = (AppointmentItem)calendar.Items.Add(OlItemType.olAppointmentItem);
			var day = DateTime.Today.AddDays(a.TryGetProperty("day", out var d) ? d.GetInt32() : 0);
			item.Load("Subject", Text(a, "subject"));
			item.Load("Location", Text(a, "location"));
			item.Load("Organizer", Text(a, "organizer"));
			item.Load("Start", day + TimeSpan.Parse(Text(a, "start") ?? "00:00"));
			item.Load("End", day + TimeSpan.Parse(Text(a, "end") ?? "24:00"));
			item.Load("AllDayEvent", Text(a, "start") == null);
			if (Text(a, "meeting") == "received")
			{
				item.Load("MeetingStatus", OlMeetingStatus.olMeetingReceived);
				item.Load("ResponseStatus", Enum.Parse(typeof(OlResponseStatus), "olResponse" + (Text(a, "response") ?? "NotResponded"), true));
			}
			else
				item.Load("ResponseStatus", OlResponseStatus.olResponseOrganized);
			if (a.TryGetProperty("recurrence", out var r))
			{
				var pattern = item.GetRecurrencePattern();
				pattern.RecurrenceType = (OlRecurrenceType)Enum.Parse(typeof(OlRecurrenceType), "olRecurs" + Text(r, "type"), true);
				if (r.TryGetProperty("occurrences", out var n)) { pattern.NoEndDate = false; pattern.Occurrences = n.GetInt32(); }
				foreach (var e in Array(r, "exceptions"))
				{
					var original = item.Start.AddDays(e.GetProperty("day").GetInt32());
					pattern.AddException(original, Text(e, "start") == null ? (DateTime?)null : original.Date + TimeSpan.Parse(Text(e, "start")));
				}
			}
			item.Stored();
		}

		private static string Text(JsonElement e, string name) => e.TryGetProperty(name, out var v) ? v.GetString() : null;

		private static JsonElement[] Array(JsonElement e, string name)
		{
			if (!e.TryGetProperty(name, out var v)) return new JsonElement[0];
			var list = new JsonElement[v.GetArrayLength()];
			int i = 0;
			foreach (var x in v.EnumerateArray()) list[i++] = x;
			return list;
		}
	}
}
