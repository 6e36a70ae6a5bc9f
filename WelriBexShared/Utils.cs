using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;
using Serilog;

namespace WelriBexShared
{
	public static class Utils
	{
		/// <summary>A new instance on every read, since options cannot change once they have serialized.</summary>
		public static JsonSerializerOptions JsonSerializerOptions => new JsonSerializerOptions { WriteIndented = true };

		public static void LogMethodName(string message = "", [CallerMemberName] string caller = "", [CallerFilePath] string file = "")
		{
			Log.Verbose($"{Path.GetFileNameWithoutExtension(file.Replace('\\', '/'))}.{caller}{message}");
		}

		/// <summary>The start-up trace; nothing is written without a file.</summary>
		public static void LogToFile(FileStream fs, string message)
		{
			if (fs == null) return;
			var bytes = Encoding.UTF8.GetBytes($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
			fs.Write(bytes, 0, bytes.Length);
		}

		/// <summary>The language the user chose wins over Outlook's (lcid).</summary>
		public static void SetCultureInfo(int lcid)
		{
			var culture = AppSettingsClass.CultureInfoName.IsNullOrEmpty() ? new CultureInfo(lcid) : new CultureInfo(AppSettingsClass.CultureInfoName);
			Thread.CurrentThread.CurrentUICulture = culture;
			CultureInfo.DefaultThreadCurrentUICulture = culture;
		}

		/// <summary>The appointment in an item, a selection (its first appointment) or an inspector; otherwise null.</summary>
		public static AppointmentItem GetAppointmentItem(this object item)
		{
			switch (item)
			{
				case AppointmentItem at:
					return at;
				case Selection selection:
					return selection.OfType<AppointmentItem>().FirstOrDefault();
				case Inspector inspector:
					return inspector.CurrentItem as AppointmentItem;
				default:
					return null;
			}
		}

		public static string ToString(AppointmentItem at)
		{
			if (!at.CanAccessProperty()) return "Cannot read properties";
			return $"{at.Subject} ({at.Start:yyyy-MM-dd HH:mm} - {at.End:HH:mm})";
		}

		/// <summary>The GUID the server knows an appointment by: a hash of its GlobalAppointmentID.</summary>
		public static string GuidFromOutlookID(this string outlookId)
		{
			if (outlookId.IsNullOrEmpty()) return "";
			using (var md5 = MD5.Create())
				return new Guid(md5.ComputeHash(Encoding.ASCII.GetBytes(outlookId))).ToString();
		}

		public static void PrintEventComparison(AppointmentItem at)
		{
			var stored = at.GetEvent();
			Log.Debug($"Item {ToString(at)}; stored: {stored?.start_time.ToPretty()} - {stored?.end_time.ToPretty()}, substitutes {stored?.Substitutes.Count}");
		}

		/// <summary>Excluded by its path or its store's name, by the user or by the administrator.</summary>
		public static bool IsExcludedFolder(MAPIFolder folder, System.Collections.Generic.List<string> excluded)
		{
			var names = new[] { folder.FullFolderPath, folder.Store?.DisplayName };
			return names.Any(x => x != null && (excluded.Contains(x) || AppSettingsClass.ExcludedByAdmin.Contains(x)));
		}
	}

	public static class StringExtensions
	{
		public static bool IsNullOrEmpty(this string value) => string.IsNullOrEmpty(value);

		public static DateTime? ToDateTime(this string value) =>
			DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var result) ? result : (DateTime?)null;
	}

	public static class DateTimeExtensions
	{
		public static string ToPretty(this DateTime value) => value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

		public static string ToPretty(this DateTime? value) => value?.ToPretty() ?? "";
	}

	public static class OutlookRegistryUtils
	{
		/// <summary>The installed Outlook's version from its ProgID, e.g. "16"; empty when none is registered.</summary>
		public static string GetOutlookVersion()
		{
			try
			{
				using (var key = Registry.ClassesRoot.OpenSubKey(@"Outlook.Application\CurVer"))
					return (key?.GetValue("") as string)?.Split('.').Last() ?? "";
			}
			catch
			{
				return "";
			}
		}
	}
}
