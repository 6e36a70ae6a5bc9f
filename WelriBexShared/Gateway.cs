/*
 * Gateway wraps the WelriBex server's REST API. Public calls go through Send, which calls Execute
 * (a new RestClient per request, with the Bearer key whenever one is stored). When no response
 * arrives, Send marks the server unhealthy and, for changing calls, writes the request to a
 * timestamped file. ProcessQueuedRequests later replays those files in name order, and Reset
 * prunes them. Failed sends set IsHealthy to false and HealthReadiness recomputes it;
 * HealthChanged fires only on an actual change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using RestSharp;
using Serilog;

namespace WelriBexShared
{
	/// <summary>
	/// The WelriBex server's REST API at AppSettingsClass.UriBase. Every call but the activation sends the
	/// API key; changes that fail for want of a connection wait in AppDataPath\QueuedRequests*.txt until
	/// ProcessQueuedRequests sends them.
	/// </summary>
	public class Gateway
	{
		/// <summary>
		/// Answers are matched to DTO properties regardless of the case of the JSON names.
		/// </summary>
		private static readonly JsonSerializerOptions ReadOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
		private static bool _isHealthy;
		/// <summary>
		/// The counter goes into each queue file's name, so two requests queued in the same
		/// millisecond still get distinct names that sort in order.
		/// </summary>
		private static int _queued;

		public static Gateway Instance { get; } = new Gateway();
		public static bool IsActivated { get; set; }
		public static event EventHandler HealthChanged;

		public static bool IsHealthy
		{
			get => _isHealthy;
			private set
			{
				if (_isHealthy == value) return;
				_isHealthy = value;
				HealthChanged?.Invoke(null, EventArgs.Empty);
			}
		}

		/// <summary>Exchanges an activation code for an API key; empty when the server refuses it or cannot be reached.</summary>
		public string GetApiKey(string activationCode)
		{
			// Not queued when offline; Execute still adds the Bearer header if an older key is
			// stored.
			var response = Send(Method.POST, "activation", JsonSerializer.Serialize(new { activation_code = activationCode }), false);
			if (response.StatusCode != HttpStatusCode.OK) return "";
			// A 200 answer whose body has no api_key throws here instead of returning empty.
			return JsonDocument.Parse(response.Content).RootElement.GetProperty("api_key").GetString();
		}

		/// <summary>Healthy when the server answers; activated when it accepts the key.</summary>
		public void HealthReadiness()
		{
			var response = Send(Method.GET, "health/readiness", null, false);
			// Only a completed exchange updates IsActivated; a network failure keeps the last
			// known value.
			if (response.ResponseStatus == ResponseStatus.Completed)
				IsActivated = response.StatusCode == HttpStatusCode.OK;
			// Any answer below 500 counts as healthy: 401 gives healthy but not activated, while
			// 503 or no answer at all gives unhealthy.
			IsHealthy = response.ResponseStatus == ResponseStatus.Completed && (int)response.StatusCode < 500;
		}

		public ServerSettingsDto ServerSettings() => Get<ServerSettingsDto>("settings");

		internal List<Substitute> GetSubstitutes() => Get<List<Substitute>>("substitutes");

		/// <summary>GET reads the server's copy of the event, PATCH sends it, DELETE removes it.</summary>
		public EventResponseDto Event(Event ev, Method method = Method.GET)
		{
			if (AppSettingsClass.ApiKey.IsNullOrEmpty())
				return new EventResponseDto { code = -2, details = "Gateway not activated" };
			// Only PATCH carries a body, serialized with indentation through Utils' options.
			var body = method == Method.PATCH ? JsonSerializer.Serialize(ev, Utils.JsonSerializerOptions) : null;
			// GET is never queued; PATCH and DELETE are queued when no response arrives.
			var response = Send(method, "events/" + ev.Id, body, method != Method.GET);
			var dto = Read<EventResponseDto>(response) ?? new EventResponseDto { details = response.ErrorMessage };
			dto.code = (int)response.StatusCode;
			return dto;
		}

		public ContactResponseDto Contacts(ContactDto contacts)
		{
			if (AppSettingsClass.ApiKey.IsNullOrEmpty())
				return new ContactResponseDto { code = -2, details = "Gateway not activated" };
			var response = Send(Method.POST, "contacts", JsonSerializer.Serialize(contacts), true);
			var dto = Read<ContactResponseDto>(response) ?? new ContactResponseDto { details = response.ErrorMessage };
			dto.code = (int)response.StatusCode;
			return dto;
		}

		public string GetDialogLauncherPage(DialogLauncherFormPage page)
		{
			// The page segment is the enum name, for example pages/Update; any status other than
			// 200 gives an empty string.
			var response = Send(Method.GET, "pages/" + page, null, false);
			return response.StatusCode == HttpStatusCode.OK ? response.Content : "";
		}

		/// <summary>Sends the queued requests, oldest first, and stops at the first that still finds no server.</summary>
		public void ProcessQueuedRequests()
		{
			// The names hold a millisecond timestamp and then a counter, so name order is oldest
			// first.
			foreach (var file in QueuedRequestFiles())
			{
				var queued = JsonSerializer.Deserialize<QueuedRequest>(File.ReadAllText(file));
				var response = Execute(queued.method, queued.resource, queued.body);
				// The file is deleted on any completed answer, even an error status, so a request
				// the server rejects is not tried again; on no answer it and all later files stay.
				if (response.ResponseStatus != ResponseStatus.Completed) return;
				Log.Debug($"Queued request {queued.method} {queued.resource} sent: {(int)response.StatusCode}");
				File.Delete(file);
			}
		}

		/// <summary>Drops the queued requests but the newest ones, as after a deactivation.</summary>
		public void Reset(int keepQueuedRequests)
		{
			// Reverse puts the newest first and Skip spares that many: with 5 files and
			// keepQueuedRequests 2, the 3 oldest are deleted, and 0 deletes them all.
			foreach (var file in QueuedRequestFiles().Reverse().Skip(keepQueuedRequests))
				File.Delete(file);
		}

		private static IEnumerable<string> QueuedRequestFiles() => Directory.Exists(AppSettingsClass.AppDataPath)
			? Directory.GetFiles(AppSettingsClass.AppDataPath, "QueuedRequests*.txt").OrderBy(x => x).ToArray()
			: new string[0];

		private static IRestResponse Send(Method method, string resource, string body, bool queueIfOffline)
		{
			var response = Execute(method, resource, body);
			if (response.ResponseStatus != ResponseStatus.Completed)
			{
				Log.Warning($"{method} {resource}: {response.ErrorMessage}");
				IsHealthy = false;
				if (queueIfOffline)
				{
					var file = $@"{AppSettingsClass.AppDataPath}\QueuedRequests_{DateTime.Now:yyyyMMddHHmmssfff}_{++_queued:D4}.txt";
					Directory.CreateDirectory(AppSettingsClass.AppDataPath);
					// The body is stored as text inside the JSON, so it is replayed unchanged.
					File.WriteAllText(file, JsonSerializer.Serialize(new QueuedRequest { method = method, resource = resource, body = body }));
				}
			}
			return response;
		}

		private static IRestResponse Execute(Method method, string resource, string body)
		{
			var client = new RestClient(AppSettingsClass.UriBase ?? "");
			var request = new RestRequest(resource, method);
			if (!AppSettingsClass.ApiKey.IsNullOrEmpty())
				request.AddHeader("Authorization", "Bearer " + AppSettingsClass.ApiKey);
			if (body != null)
				request.AddParameter("application/json", body, ParameterType.RequestBody);
			return client.Execute(request);
		}

		private static T Get<T>(string resource) where T : class
		{
			var response = Send(Method.GET, resource, null, false);
			// IsSuccessful needs a 2xx status; any other status, or a body that cannot be read,
			// gives null.
			return response.IsSuccessful ? Read<T>(response) : null;
		}

		private static T Read<T>(IRestResponse response) where T : class
		{
			try
			{
				// An empty body, or JSON that does not fit T, gives null instead of an exception.
				return response.Content.IsNullOrEmpty() ? null : JsonSerializer.Deserialize<T>(response.Content, ReadOptions);
			}
			catch (JsonException)
			{
				return null;
			}
		}

		private class QueuedRequest
		{
			/// <summary>
			/// The enum is written as its number, since no string converter is configured.
			/// </summary>
			public Method method { get; set; }
			public string resource { get; set; }
			public string body { get; set; }
		}
	}
}
