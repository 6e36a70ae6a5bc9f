using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Win32;

namespace WelriBexShared
{
	/// <summary>
	/// The add-in's settings: the user's values live in the registry under HKCU\SOFTWARE\Weldevo\WelriBex,
	/// the installation's come from appsettings.json's AppSettings section (bound by
	/// section.Get&lt;AppSettingsClass&gt;()), and the rest is sent by the server (SetServerSettings).
	/// </summary>
	public class AppSettingsClass
	{
		private const string SettingsRegistryKey = @"SOFTWARE\Weldevo\WelriBex";

		public static event EventHandler IsActiveChangedForAll;

		#region Registry

		public static string ActivationCode { get => Read(""); set => Write(value); }
		public static string ActivationCodeCurrent { get => Read(""); set => Write(value); }
		public static string ApiKey { get => Read(""); set => Write(value); }
		public static int AppointmentControlWidth { get => Read(320); set => Write(value); }
		public static string CultureInfoName { get => Read(""); set => Write(value); }
		public static List<string> ExcludedCalendar { get => Read(new List<string>()); set => Write(value); }
		public static List<string> ExcludedContact { get => Read(new List<string>()); set => Write(value); }
		public static bool IsAppointmentControlVisible { get => Read(true); set => Write(value); }
		public static string LatestVersionDisplayTime { get => Read(""); set => Write(value); }
		public static int LeadTimeDefault { get => Read(15); set => Write(value); }
		public static int RunonTimeDefault { get => Read(15); set => Write(value); }

		public static bool IsActiveForAll
		{
			get => Read(true);
			set
			{
				Write(value);
				IsActiveChangedForAll?.Invoke(null, EventArgs.Empty);
			}
		}

		/// <summary>A value that is not there yet is written with its default, so reading it creates it.</summary>
		private static T Read<T>(T defaultValue, [CallerMemberName] string name = null)
		{
			using (var key = Registry.CurrentUser.CreateSubKey(SettingsRegistryKey))
			{
				var value = key.GetValue(name);
				if (value == null)
				{
					Write(defaultValue, name);
					return defaultValue;
				}
				if (value is string[] list)
					return (T)(object)list.ToList();
				return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
			}
		}

		private static void Write<T>(T value, [CallerMemberName] string name = null)
		{
			using (var key = Registry.CurrentUser.CreateSubKey(SettingsRegistryKey))
			{
				if (value is List<string> list)
					key.SetValue(name, list.ToArray(), RegistryValueKind.MultiString);
				else
					key.SetValue(name, Convert.ToString(value, CultureInfo.InvariantCulture), RegistryValueKind.String);
			}
		}

		#endregion

		#region appsettings.json

		public static string UriBase { get; set; }
		public static string SupportEmail { get; set; }
		public static int HeartbeatInterval { get; set; } = 60;
		public static int RefreshSettingsInterval { get; set; } = 3600;
		public static int RetryQueuedRequestsInterval { get; set; } = 300;
		public static int RefreshAppointmentsFromServerInterval { get; set; } = 900;
		public static int RefreshAllAppointmentsInterval { get; set; } = 300;
		public static int ContactSyncInterval { get; set; } = 3600;
		public static int ContactSyncBatchSize { get; set; } = 50;
		public static bool SyncOnlyChangedContacts { get; set; } = true;
		public static int AutoSaveInterval { get; set; } = 5;
		public static int DebounceInterval { get; set; } = 2;
		public static int GracePeriodForSave { get; set; } = 30;
		public static int ConsideredNewAppointmentWithinSeconds { get; set; } = 60;
		public static bool ShowUpdareAvaliableDialog { get; set; } = true;

		#endregion

		#region Server

		public static string MinimumLogLevel { get; set; } = "Information";
		public static string LatestVersion { get; set; } = "0.0.0.0";
		public static List<string> ExcludedByAdmin { get; set; } = new List<string>();

		/// <summary>Values the server leaves out keep what they were.</summary>
		public static void SetServerSettings(ServerSettingsDto settings)
		{
			if (settings == null) return;
			MinimumLogLevel = settings.MINIMUM_LOG_LEVEL ?? MinimumLogLevel;
			LatestVersion = settings.LATEST_VERSION ?? LatestVersion;
			ExcludedByAdmin = settings.EXCLUDED_BY_ADMIN ?? ExcludedByAdmin;
			RefreshSettingsInterval = settings.REFRESH_SETTINGS_INTERVAL ?? RefreshSettingsInterval;
		}

		#endregion

		public static string AppDataPath { get; } = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\" + "WelriBex";

		/// <summary>appsettings.{EnvironmentName}.json overrides appsettings.json wherever it is installed.</summary>
		public static string EnvironmentName { get; set; } = "Development";

#if DEBUG
		public static bool IsDebug => true;
#else
		public static bool IsDebug => false;
#endif

		public static string WelriBexUserId { get; set; }
	}
}
