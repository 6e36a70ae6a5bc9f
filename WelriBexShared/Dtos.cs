/*
 * Shapes of the JSON exchanged with the WelriBex server: answers about events and contacts, the
 * settings the server pushes, and the contact upload built from Outlook ContactItems. The
 * lowercase property names are the wire names; Gateway reads answers case-insensitively.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.Office.Interop.Outlook;

namespace WelriBexShared
{
	/// <summary>The server's answer to an event request, with the HTTP code it came with.</summary>
	public class EventResponseDto
	{
		/// <summary>
		/// Gateway overwrites this with the HTTP status after deserializing, so any code in the
		/// body is lost; -2 marks a call made without an API key.
		/// </summary>
		public int code { get; set; }
		public string message { get; set; }
		public string details { get; set; }
		public object reasons { get; set; }
		public EventDataDto data { get; set; }

		public override string ToString() => JsonSerializer.Serialize(this);
	}

	public class EventDataDto
	{
		public string id { get; set; }
		public bool welribex_activated { get; set; }
		public List<ParticipantDto> participants { get; set; }
	}

	public class ParticipantDto
	{
		public string user_id { get; set; }
		public bool welribex_activated { get; set; }
	}

	public class ServerSettingsDto
	{
		public string MINIMUM_LOG_LEVEL { get; set; }
		public string LATEST_VERSION { get; set; }
		public List<string> EXCLUDED_BY_ADMIN { get; set; }
		public int? REFRESH_SETTINGS_INTERVAL { get; set; }
	}

	/// <summary>A contact as the server stores it.</summary>
	public class ContactTB
	{
		public ContactTB(ContactItem contact)
		{
			// EntryID becomes the contact's id; only the first email address and the business
			// phone are sent.
			id = contact.EntryID;
			full_name = contact.FullName;
			company = contact.CompanyName;
			email = contact.Email1Address;
			email_type = contact.Email1AddressType;
			phone = contact.BusinessTelephoneNumber;
		}

		public string id { get; set; }
		public string full_name { get; set; }
		public string company { get; set; }
		public string email { get; set; }
		public string email_type { get; set; }
		public string phone { get; set; }
	}

	public class ContactDto
	{
		public ContactDto(IEnumerable<ContactItem> batch)
		{
			// Each ContactItem is read here, so the batch is enumerated once, at construction.
			contacts = batch.Select(x => new ContactTB(x)).ToList();
		}

		public List<ContactTB> contacts { get; set; }
	}

	public class ContactResponseDto
	{
		public int code { get; set; }
		public string message { get; set; }
		public string details { get; set; }
	}
}
