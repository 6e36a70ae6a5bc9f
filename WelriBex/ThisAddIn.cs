/*
 * Runs the Outlook add-in's startup off the UI thread and then keeps the add-in's per-appointment
 * state in step with what the user does. The Startup handler captures a Windows Forms
 * synchronization context and hands off to InitializeInBackground. That method builds a raw file
 * logger, finds and loads appsettings.json, replaces the logger with a configured one whose level
 * is held by _loggingLevelSwitch, adjusts Outlook's resiliency registry entries, resolves the API
 * key and user id, and applies server settings. It then runs SubscribeToEvents on the UI thread
 * through FormsSyncContext and starts the timers. The event handlers create, refresh or release
 * OlevManager entries for the appointment in the active explorer or inspector.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using Microsoft.Extensions.Configuration;
using Microsoft.Win32;
using Office = Microsoft.Office.Core;
using Outlook = Microsoft.Office.Interop.Outlook;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Exceptions;
using WelriBexShared;

namespace WelriBex
{
	public sealed partial class ThisAddIn
	{
		private volatile Outlook.Inspectors _inspectors = null;
		private volatile Outlook.Explorers _explorers = null;
		/// <summary>
		/// SubscribeToEvents adds only the explorers that are open when it runs.
		/// </summary>
		private volatile IList<Outlook.Explorer> _explorerList = new List<Outlook.Explorer>();
		/// <summary>
		/// Stays null until SubscribeToEvents runs. Appointments_ItemRemove reads it, and that
		/// handler is attached only after the list exists.
		/// </summary>
		internal volatile IList<Outlook.MAPIFolder> CalendarFolderList = null;
		/// <summary>
		/// Overwritten for every store in SubscribeToEvents, so it ends up pointing at the last
		/// store's calendar items. ItemsList holds the Items object for each store.
		/// </summary>
		private volatile Outlook.Items _calItems = null;
		internal volatile IList<Outlook.MAPIFolder> DeletedFolderList = null;
		internal volatile IList<Outlook.Items> ItemsList = null;
		private volatile IList<Outlook.Store> _storeList = null;
		private volatile Outlook.NameSpace _ns = null;
		private volatile Outlook.Items _deletedItems = null;
		/// <summary>
		/// Cache of the last selected appointment's id, start and end. Explorer_SelectionChange
		/// uses it to skip repeat selection events.
		/// </summary>
		private string _lastAtGuid = null;
		private DateTime? _lastAtStartTime;
		private DateTime? _lastAtEndTime;
		internal string LastDragDropGuid = null;
		/// <summary>
		/// Set in ThisAddIn_Startup. The background task uses it to run Outlook calls and show
		/// forms on the UI thread.
		/// </summary>
		public WindowsFormsSynchronizationContext FormsSyncContext = null;
		/// <summary>
		/// Captured when the field is initialized, so it is the dispatcher of the thread that
		/// constructs the add-in.
		/// </summary>
		public Dispatcher MainDispatcher = Dispatcher.CurrentDispatcher;

		/// <summary>
		/// Starts at Information. The configured logger reads its level from this switch, so later
		/// changes apply to every event logged after them.
		/// </summary>
		private LoggingLevelSwitch _loggingLevelSwitch = new(LogEventLevel.Information);

		private void ThisAddIn_Startup(object sender, EventArgs e)
		{
			// Uses the current context when one exists; when Current is null, a new
			// WindowsFormsSynchronizationContext is created instead.
			FormsSyncContext = (WindowsFormsSynchronizationContext)SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
			// The long-running task lets Startup return at once. Any work on Outlook objects from
			// that task has to go through FormsSyncContext.
			Task.Factory.StartNew(InitializeInBackground, TaskCreationOptions.LongRunning);
		}

		/// <summary>
		/// On normal completion this ends with events subscribed and timers set up. A missing
		/// configuration file, an invalid configuration or a missing API key returns early without
		/// subscribing. Any exception is logged as fatal and shown to the user.
		/// </summary>
		private void InitializeInBackground()
		{
			FileStream? fs = null;
			try
			{
				// Creates the app-data folder and its Temp and Logs subfolders before any logger
				// writes into Logs.
				if (!Directory.Exists(AppSettingsClass.AppDataPath ?? ""))
					Directory.CreateDirectory(AppSettingsClass.AppDataPath ?? "");
				if (!Directory.Exists(AppSettingsClass.AppDataPath + @"\Temp"))
					Directory.CreateDirectory(AppSettingsClass.AppDataPath + @"\Temp");
				if (!Directory.Exists(AppSettingsClass.AppDataPath + @"\Logs"))
					Directory.CreateDirectory(AppSettingsClass.AppDataPath + @"\Logs");
				if (AppSettingsClass.IsDebug && File.Exists(AppSettingsClass.AppDataPath + @"\Logs\WelriBex_202405.log"))
					File.Delete(AppSettingsClass.AppDataPath + @"\Logs\WelriBex_202405.log");
				// Deleting raw.log makes each start's raw log begin empty.
				if (File.Exists(AppSettingsClass.AppDataPath + @"\Logs\raw.log"))
					File.Delete(AppSettingsClass.AppDataPath + @"\Logs\raw.log");

				// A temporary Verbose logger that writes only to raw.log, rolling at 10,000,000
				// bytes and keeping up to 31 files. It covers the time before the configuration is
				// available.
				Log.Logger = new LoggerConfiguration()
								.MinimumLevel.Verbose()
								.WriteTo.File($@"{AppSettingsClass.AppDataPath}\Logs\raw.log",
											  outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
											  fileSizeLimitBytes: 10000000,
											  retainedFileCountLimit: 31)
								.Enrich.WithExceptionDetails().Enrich.WithThreadId()
												   .Enrich.WithProperty("Machine", Environment.MachineName)
												   .CreateLogger();

				// CloseAndFlush acts on whichever logger is current when the process exits. A
				// second, identical handler is added after the logger is replaced.
				AppDomain.CurrentDomain.ProcessExit += (s, ea) => Log.CloseAndFlush();

				Utils.LogMethodName(" - This is the raw logger");
				Log.Information("");
				Log.Information("");
				Log.Information($"WelriBex AddIn Version: {Assembly.GetExecutingAssembly().GetName().Version}");
				Log.Information($"Outlook Version: {OutlookRegistryUtils.GetOutlookVersion()}");
				Utils.LogToFile(fs, $"WelriBex AddIn Version: {Assembly.GetExecutingAssembly().GetName().Version}");
				Utils.LogToFile(fs, $"Outlook Version: {OutlookRegistryUtils.GetOutlookVersion()}");

				// Try to read appsettings.json configuration
				var currentDir = AppDomain.CurrentDomain.BaseDirectory.Trim(@"\".ToCharArray());
				// The file is looked for in four places, in order: the base directory, the working
				// directory, AppDataPath, then a fixed install folder. Each step runs only if the
				// previous path had no file. Trimming backslashes keeps the joined path from
				// doubling them.
				Utils.LogToFile(fs, @"Trying: " + currentDir + @"\appsettings.json");
				if (!File.Exists(currentDir + @"\appsettings.json"))
				{
					Utils.LogToFile(fs, @"Failed: " + currentDir + @"\appsettings.json");
					currentDir = Directory.GetCurrentDirectory().Trim(@"\".ToCharArray());
					Utils.LogToFile(fs, @"Trying: " + currentDir + @"\appsettings.json");
				}
				if (!File.Exists(currentDir + @"\appsettings.json"))
				{
					Utils.LogToFile(fs, @"Failed: " + currentDir + @"\appsettings.json");
					currentDir = AppSettingsClass.AppDataPath.Trim(@"\".ToCharArray());
					Utils.LogToFile(fs, @"Trying: " + currentDir + @"\appsettings.json");
				}
				if (!File.Exists(currentDir + @"\appsettings.json"))
				{
					Utils.LogToFile(fs, @"Failed: " + currentDir + @"\appsettings.json");
					currentDir = @"C:\Program Files\Weldevo\WelriBex";
					Utils.LogToFile(fs, @"Trying: " + currentDir + @"\appsettings.json");
				}
				// With no file in any of the four places, the add-in logs the error, shows a
				// message and stops starting up.
				if (!File.Exists(currentDir + @"\appsettings.json"))
				{
					Utils.LogToFile(fs, @"Failed: " + currentDir + @"\appsettings.json");
					var msg = "Could not find configuration file (appsettings.json)";
					Utils.LogToFile(fs, msg);
					Log.Fatal(msg);
					MessageBox.Show(msg, "WelriBex", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
					return;
				}
				Utils.LogToFile(fs, @"Found: " + currentDir + @"\appsettings.json");
				// appsettings.json is required. The file named after EnvironmentName is optional
				// and overrides matching keys. Both are watched for changes.
				var configuration = new ConfigurationBuilder()
							   .SetBasePath(currentDir)
							   .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
							   .AddJsonFile($"appsettings.{AppSettingsClass.EnvironmentName}.json", optional: true, reloadOnChange: true)
							   .Build();

				string ipAddress;
				// A UDP Connect sends no packets; it only makes the OS pick a route. LocalEndPoint
				// then gives the local IPv4 address used for the probe host, which is read from
				// configuration or a default.
				using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, 0))
				{
					socket.Connect(configuration["AppSettings:IpAddressProbe"] ?? "8.8.8.8", 65530);
					var endPoint = socket.LocalEndPoint as IPEndPoint;
					ipAddress = endPoint.Address.ToString();
				}

				// Parsing ignores case. A name that is not a LogEventLevel throws and lands in the
				// outer catch. Debug mode always forces Verbose.
				_loggingLevelSwitch.MinimumLevel = (LogEventLevel)Enum.Parse(typeof(LogEventLevel), AppSettingsClass.MinimumLogLevel, true);
				if (AppSettingsClass.IsDebug) _loggingLevelSwitch.MinimumLevel = LogEventLevel.Verbose;

				// The raw logger is flushed and closed before the configured logger replaces it.
				Log.Information("Closing raw logger");
				Log.CloseAndFlush();

				// First try at the user id: the JWT is only parsed, not validated, and its subject
				// is used as the id. Any failure is ignored, and a second try follows after
				// activation.
				try
				{
					if (AppSettingsClass.ApiKey.IsNullOrEmpty())
						Log.Warning("No ApiKey provided");
					else
					{
						var handler = new JwtSecurityTokenHandler();
						var token = handler.ReadJwtToken(AppSettingsClass.ApiKey);
						AppSettingsClass.WelriBexUserId = token.Subject;
						Log.Information($"WelriBex User: {AppSettingsClass.WelriBexUserId}");
						Utils.LogToFile(fs, $"WelriBex User: {AppSettingsClass.WelriBexUserId}");
					}
									
				}
				catch
				{
				}

				
				// Sinks come from configuration and the level from _loggingLevelSwitch. The user
				// id, machine and IP are fixed as properties when the logger is built, so a user
				// id found later is not added to this logger.
				Log.Logger = new LoggerConfiguration()
					.ReadFrom.Configuration(configuration)
					.MinimumLevel.ControlledBy(_loggingLevelSwitch)
					.Enrich.WithExceptionDetails().Enrich.WithThreadId()
					.Enrich.WithProperty("WelriBexUser", AppSettingsClass.WelriBexUserId)
					.Enrich.WithProperty("MachineName", System.Environment.MachineName)
					.Enrich.WithProperty("IpAddress", ipAddress)
					.CreateLogger();

				AppDomain.CurrentDomain.ProcessExit += (s, ea) => Log.CloseAndFlush();
				Log.Information("");
				Log.Information("");
				Log.Information($"WelriBex AddIn Version: {Assembly.GetExecutingAssembly().GetName().Version}");
				Log.Information($"Outlook Version: {OutlookRegistryUtils.GetOutlookVersion()}");
				Log.Information($"MachineName: {System.Environment.MachineName}, UserName: {System.Environment.UserName}, IsDebug: {AppSettingsClass.IsDebug}");
				Utils.LogToFile(fs, $"WelriBex AddIn Version: {Assembly.GetExecutingAssembly().GetName().Version}");
				Utils.LogToFile(fs, $"Outlook Version: {OutlookRegistryUtils.GetOutlookVersion()}");

				var section = configuration.GetSection("AppSettings");
				var settings = section.Get<AppSettingsClass>();

				// An empty UriBase after loading counts as an invalid configuration, and startup
				// stops with a message.
				if (AppSettingsClass.UriBase.IsNullOrEmpty())
				{
					var msg = "Invalid configuration (" + currentDir + @"\appsettings.json)";
					Utils.LogToFile(fs, msg);
					Log.Fatal(msg);
					MessageBox.Show(msg, "WelriBex", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
					return;
				}

				// Delete Raw Log
				if (!AppSettingsClass.IsDebug && File.Exists(AppSettingsClass.AppDataPath + @"\Logs\raw.log"))
					File.Delete(AppSettingsClass.AppDataPath + @"\Logs\raw.log");

				// Start WelriBex
				Utils.LogMethodName("");

				// Force the HighDPI support if OS version >= 6
				if (Environment.OSVersion.Version.Major >= 6)
					NativeMethods.SetProcessDPIAware();
				System.Windows.Forms.Application.EnableVisualStyles();
				System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);

				// The value is discarded; the read is done only to run the property getter at this
				// point.
				_ = AppSettingsClass.IsActiveForAll;

				// 1033 is used when there is no add-in instance. Otherwise the UI language is read
				// on the UI thread through Send, which blocks, so lcid is set before
				// SetCultureInfo runs.
				var lcid = 1033;
				if (Globals.ThisAddIn != null)
					FormsSyncContext.Send(_ => lcid = Globals.ThisAddIn.Application.LanguageSettings.get_LanguageID(Office.MsoAppLanguageID.msoLanguageIDUI), null);

				Utils.SetCultureInfo(lcid);

				// This allows the add-in to remain active inspite of exceptions
				try
				{
					// Each registry block has its own try, so one failure is logged and does not
					// stop the others. CreateSubKey opens the key or creates it. Here the add-in's
					// name is added to Outlook's do-not-disable list as a DWORD 1.
					var rk1 = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Office\16.0\Outlook\Resiliency\DoNotDisableAddinList", RegistryKeyPermissionCheck.ReadWriteSubTree);
					if (rk1 != null)
					{
						rk1.SetValue("WelriBex", 1, RegistryValueKind.DWord);
						rk1.Close();
					}
					else
						Log.Warning($@"Could not create or open Registry key: SOFTWARE\Microsoft\Office\16.0\Outlook\Resiliency\DoNotDisableAddinList");
				}
				catch (Exception exception)
				{
					Log.Warning(exception, "Exception: ");
				}

				try
				{
					// Removes crash records under both names the add-in may be listed by. Passing
					// false means a missing value does not throw.
					var rk1 = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Office\16.0\Outlook\Resiliency\CrashingAddinList", RegistryKeyPermissionCheck.ReadWriteSubTree);
					if (rk1 != null)
					{
						rk1.DeleteValue("WelriBex", false);
						rk1.DeleteValue(@"WelriBex Outlook AddIn", false);
						rk1.Close();
					}
					else
						Log.Warning($@"Could not create or open Registry key: SOFTWARE\Microsoft\Office\16.0\Outlook\Resiliency\CrashingAddinList");
				}
				catch (Exception exception)
				{
					Log.Warning(exception, "Exception: ");
				}

				try
				{
					// DisabledItems values are binary. Each is decoded as UTF-16, and any whose
					// text contains the add-in name, in any case, is deleted. A value that is not
					// a byte array throws, is logged, and ends the scan.
					var rk1 = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Office\16.0\Outlook\Resiliency\DisabledItems", RegistryKeyPermissionCheck.ReadWriteSubTree);
					if (rk1 != null)
					{
						var names = rk1.GetValueNames();
						foreach (var name in names)
						{
							var value = rk1.GetValue(name);
							if (value != null)
							{
								var str = Encoding.Unicode.GetString((Byte[])value);
								if (!string.IsNullOrEmpty(str) && str.ToLower().Contains("welribex"))
									rk1.DeleteValue(name, false);
							}
						}
						rk1.Close();
					}
					else
						Log.Warning($@"Could not create or open Registry key: SOFTWARE\Microsoft\Office\16.0\Outlook\Resiliency\DisabledItems");
				}
				catch (Exception exception)
				{
					Log.Warning(exception, "Exception: ");
				}

				try
				{
					// Clears load-time records under both names, the same way as the crash list.
					var rk1 = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Office\16.0\Outlook\AddInLoadTimes", RegistryKeyPermissionCheck.ReadWriteSubTree);
					if (rk1 != null)
					{
						rk1.DeleteValue("WelriBex", false);
						rk1.DeleteValue(@"WelriBex Outlook AddIn", false);
						rk1.Close();
					}
					else
						Log.Warning($@"Could not create or open Registry key: SOFTWARE\Microsoft\Office\16.0\Outlook\AddInLoadTimes");
				}
				catch (Exception exception)
				{
					Log.Warning(exception, "Exception: ");
				}

				// A new activation code clears the stored API key, moves the code into
				// ActivationCodeCurrent and marks the add-in not activated. The next step then
				// exchanges that code for a key.
				if (!AppSettingsClass.ActivationCode.IsNullOrEmpty())
				{
					AppSettingsClass.ApiKey = "";
					AppSettingsClass.ActivationCodeCurrent = AppSettingsClass.ActivationCode;
					AppSettingsClass.ActivationCode = "";
					Gateway.IsActivated = false;
				}

				// The gateway is asked for a key only when none is stored and an activation code
				// is pending.
				if (AppSettingsClass.ApiKey.IsNullOrEmpty() && !AppSettingsClass.ActivationCodeCurrent.IsNullOrEmpty())
					AppSettingsClass.ApiKey = Gateway.Instance.GetApiKey(AppSettingsClass.ActivationCodeCurrent);

				if (AppSettingsClass.ApiKey.IsNullOrEmpty())
					Gateway.IsActivated = false;

				Gateway.Instance.HealthReadiness();

				// Second try at the user id, now that activation may have supplied a key. A return
				// here still runs the finally block before the method exits.
				try
				{
					if (AppSettingsClass.WelriBexUserId.IsNullOrEmpty())
					{
						if (AppSettingsClass.ApiKey.IsNullOrEmpty())
						{
							Log.Fatal("No ApiKey provided");
							MessageBox.Show("No ApiKey provided", "WelriBex", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
							return;
						}

						var handler = new JwtSecurityTokenHandler();
						var token = handler.ReadJwtToken(AppSettingsClass.ApiKey);
						AppSettingsClass.WelriBexUserId = token.Subject;
						Log.Information($"WelriBex User: {AppSettingsClass.WelriBexUserId}");
						Utils.LogToFile(fs, $"WelriBex User: {AppSettingsClass.WelriBexUserId}");
					}

				}
				catch
				{
				}

				// Server settings can change MinimumLogLevel, which is why the level switch is set
				// again afterwards, and again forced to Verbose in debug mode.
				var serverSettingsDto = Gateway.Instance.ServerSettings();
				AppSettingsClass.SetServerSettings(serverSettingsDto);

				// Override Serilog settings here
				Globals.ThisAddIn.SetLoggingLevelSwitch((LogEventLevel)Enum.Parse(typeof(LogEventLevel), AppSettingsClass.MinimumLogLevel, true));
				if (AppSettingsClass.IsDebug)
					Globals.ThisAddIn.SetLoggingLevelSwitch(LogEventLevel.Verbose);

				// Make sure Substitutions is loaded
				_ = Substitutes.Instance;

				// Check for new version on the server
				var currentVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
				var serverVersion = new Version(AppSettingsClass.LatestVersion);
				var onlineVersionIsNewer = serverVersion.CompareTo(currentVersion);
				if (onlineVersionIsNewer > 0)
				{
					Log.Debug($"Server version {AppSettingsClass.LatestVersion} is greater than local version {currentVersion}");
					Log.Information($"Local WelriBex AddIn Version: {Assembly.GetExecutingAssembly().GetName().Version}");

					// The dialog shows at most once a day. A failed parse leaves dt at
					// DateTime.MinValue, so the dialog shows. Only the date is stored, at 00:00: a
					// dialog shown at 15:00 stores that midnight and appears again after the next
					// midnight.
					if (AppSettingsClass.ShowUpdareAvaliableDialog)
					{
						DateTime dt;
						DateTime.TryParse(AppSettingsClass.LatestVersionDisplayTime, out dt);
						if (dt.AddHours(24) < DateTime.Now)
						{
							AppSettingsClass.LatestVersionDisplayTime = DateTime.Now.Date.ToString("yyyy-MM-dd HH:mm");
							var form = new DialogLauncherForm(DialogLauncherFormPage.Update);
							FormsSyncContext.Send(d => { form.Show(); }, null);
						}
					}
				}

				// Send blocks, so every Outlook event is wired on the UI thread before the
				// refreshes and timers below start.
				FormsSyncContext.Send(_ => SubscribeToEvents(), null);

				Task.Factory.StartNew(TimerManager.CleanUp, TaskCreationOptions.LongRunning);

				// Debug builds skip the first server, appointment and contact refreshes but still
				// set up the timers.
				if (!AppSettingsClass.IsDebug)
				{
					TimerManager.RefreshAppointmentsFromServer();
					TimerManager.RefreshRecurringAppointments();
					TimerManager.RefreshAppointments();
					TimerManager.ContactSync(Application, null);
				}

				// Do other timers
				TimerManager.SetupTimers();
			}
			catch (Exception ex)
			{
				// Debug builds also show the exception message and stack trace before the general
				// fatal message.
				if (AppSettingsClass.IsDebug)
				{
					System.Windows.Forms.MessageBox.Show(ex.Message ?? "", @"WelriBex AddIn threw an exception", MessageBoxButtons.OK, MessageBoxIcon.Stop);
					System.Windows.Forms.MessageBox.Show($@"StackTrace: {ex.StackTrace}", @"WelriBex stack trace", MessageBoxButtons.OK, MessageBoxIcon.Stop);
				}

				Log.Fatal(ex, "Exception: ");
				MessageBox.Show("Fatal Error, please consult the log", "WelriBex", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);

				if (Debugger.IsAttached) Debugger.Break();
				return;
			}
			finally
			{
				if (fs is not null)
				{
					Utils.LogToFile(fs, "Closing fs");
					fs?.Flush();
					fs?.Close();
				}
			}

			// Reached only when the try block finishes without returning.
			Log.Information($"IsHealthy {Gateway.IsHealthy}, IsActive {AppSettingsClass.IsActiveForAll}");

			Utils.LogMethodName(" - exit");
		}

		private void ThisAddIn_Shutdown(object sender, EventArgs e)
		{
			Utils.LogMethodName("");
		}

		/// <summary>
		/// Wires the add-in to Outlook: new inspectors, each explorer's selection and clipboard, and per
		/// store the calendar's items (unless excluded) and the Deleted Items folder. The collections are
		/// held in fields so their events stay alive.
		/// </summary>
		private void SubscribeToEvents()
		{
			Utils.LogMethodName("");
			_ns = Application.GetNamespace("MAPI");
			_inspectors = Application.Inspectors;
			_inspectors.NewInspector += Inspectors_NewInspector;

			_explorers = Application.Explorers;
			foreach (Outlook.Explorer explorer in _explorers)
			{
				_explorerList.Add(explorer);
				explorer.SelectionChange += Explorer_SelectionChange;
				explorer.BeforeItemCopy += Explorer_BeforeItemCopy;
				explorer.BeforeItemPaste += Explorer_BeforeItemPaste;
				explorer.BeforeViewSwitch += Explorer_BeforeViewSwitch;
				explorer.BeforeFolderSwitch += Explorer_BeforeFolderSwitch;
				explorer.ViewSwitch += Explorer_ViewSwitch;
				explorer.FolderSwitch += Explorer_FolderSwitch;
			}

			_storeList = new List<Outlook.Store>();
			CalendarFolderList = new List<Outlook.MAPIFolder>();
			DeletedFolderList = new List<Outlook.MAPIFolder>();
			ItemsList = new List<Outlook.Items>();
			// For each store, the default calendar's items get add, change and remove handlers
			// unless that calendar is excluded. The Deleted Items folder of every store is watched
			// whether or not its calendar is excluded.
			foreach (Outlook.Store store in _ns.Stores)
			{
				_storeList.Add(store);
				var calendar = store.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderCalendar);
				if (!Utils.IsExcludedFolder(calendar, AppSettingsClass.ExcludedCalendar))
				{
					CalendarFolderList.Add(calendar);
					_calItems = calendar.Items;
					ItemsList.Add(_calItems);
					_calItems.ItemAdd += Appointments_ItemAdd;
					_calItems.ItemChange += Appointments_ItemChange;
					_calItems.ItemRemove += Appointments_ItemRemove;
					// Only appointments that exist at this point get At_Write.
					foreach (var at in _calItems.OfType<Outlook.AppointmentItem>())
						((Outlook.ItemEvents_10_Event)at).Write += At_Write;
				}

				var deleted = store.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderDeletedItems);
				DeletedFolderList.Add(deleted);
				_deletedItems = deleted.Items;
				ItemsList.Add(_deletedItems);
				_deletedItems.ItemAdd += DelFolder_ItemAdd;
				_deletedItems.ItemChange += DelFolder_ItemChange;
			}

			Gateway.HealthChanged += Gateway_HealthChanged;
		}

		/// <summary>
		/// Returns early while a user-property update or a save is in progress. Otherwise it
		/// updates the appointment selected in the active explorer, which can differ from the item
		/// being written.
		/// </summary>
		private void At_Write(ref bool Cancel)
		{
			Utils.LogMethodName("");
			if (AppointmentItemExtensions.IsUserPropertyUpdating)
				return;
			if (OlevManager.IsSaving)
				return;

			var explorer = Globals.ThisAddIn.Application.ActiveExplorer();
			var view = Utils.GetAppointmentItem(explorer?.Selection);
			if (view == null) return;
			OlevManager.UpdateAppointment(view, null);
		}

		/// <summary>
		/// An existing OlevManager entry for the appointment in the active explorer is released
		/// before a new entry is created for the inspector. This leaves one live entry, tied to the
		/// new window.
		/// </summary>
		private void Inspectors_NewInspector(Outlook.Inspector inspector)
		{
			Utils.LogMethodName("");
			try
			{
				var explorer = Globals.ThisAddIn.Application.ActiveExplorer();
				var appointment = Utils.GetAppointmentItem(inspector.CurrentItem);
				OlevManager? olev = OlevManager.GetOlev(appointment, explorer);

				if (olev != null) olev.ReleaseOlev(true);
				OlevManager.AddOlev(inspector, appointment, true);
			}
			catch (Exception ex)
			{
				Log.Warning(ex, "System.Exception Application_ItemLoad");
			}
		}

		private void Explorer_BeforeItemCopy(ref bool cancel)
		{
			Utils.LogMethodName("");
		}

		private void Explorer_BeforeItemPaste(ref object clipboardContent, Outlook.MAPIFolder? target, ref bool cancel)
		{
			Utils.LogMethodName("");
			// When a selection is pasted, an entry is made if none exists and then looked up
			// again. The model is recalculated and marked dirty, and the pasted item's COM
			// reference is released.
			if (clipboardContent is Outlook.Selection)
			{
				var explorer = Globals.ThisAddIn.Application.ActiveExplorer();
				var caption = explorer.Caption;
				var atSel = Utils.GetAppointmentItem(clipboardContent);
				if (atSel == null) return; // if selection is null
				Utils.LogMethodName(" - " + Utils.ToString(atSel) + ", " + caption);
				var olev = OlevManager.GetOlev(atSel, explorer);
				if (olev == null)
				{
					OlevManager.AddOlev(explorer, atSel, true);
					olev = OlevManager.GetOlev(atSel, explorer);
				}
				if (olev?.Model is not null)
				{
					olev.Model.Calculate(null, true);
					olev.Model.IsDirty = true;
				}
				atSel.ReleaseComObject();
			}
		}

		private void Explorer_BeforeViewSwitch(object NewView, ref bool Cancel)
		{
		}

		private void Explorer_BeforeFolderSwitch(object NewFolder, ref bool Cancel)
		{
		}

		private void Explorer_ViewSwitch()
		{
		}

		private void Explorer_FolderSwitch()
		{
		}

		private void Explorer_SelectionChange()
		{
			try
			{
				var explorer = Globals.ThisAddIn.Application.ActiveExplorer();
				var at = Utils.GetAppointmentItem(explorer?.Selection);
				if (at == null) return;

				Utils.LogMethodName(" - " + Utils.ToString(at));
					
				// If the properties cannot be read, the cache is neither checked nor updated, so
				// processing always continues.
				if (at.CanAccessProperty())
				{
					var guid = Utils.GuidFromOutlookID(at.GlobalAppointmentID);
					// Reselecting the same appointment with the same start and end returns here.
					// Moving it changes Start, so processing continues. The null checks mean the
					// first selection is never skipped.
					if (_lastAtGuid == guid && _lastAtGuid != null && _lastAtStartTime == at.Start && _lastAtStartTime != null && _lastAtEndTime == at.End && _lastAtEndTime != null)
					{
						return;
					}
					_lastAtGuid = guid;
					_lastAtStartTime = at.Start;
					_lastAtEndTime = at.End;
				}

				OlevManager? olev = OlevManager.GetOlev(at, explorer);

				// There are three outcomes. With no entry, one is added. With an initialized
				// entry, its visibility and the ribbon are refreshed. With an entry that is not
				// yet initialized, it is released and rebuilt.
				if (olev == null)
					OlevManager.AddOlev(explorer, at, true);
				else if (olev.IsInitialized)
				{
					olev.ChangeVisibility(AppSettingsClass.IsAppointmentControlVisible);
					RibbonWelriBex.Instance?.UpdateRibbon_IsActiveChanged();
				}
				else
				{
					olev.ReleaseOlev(true);
					OlevManager.AddOlev(explorer, at, true);
				}
			}
			catch (Exception ex)
			{
				Log.Warning(ex, "System.Exception Explorer_SelectionChange");
			}
			finally
			{
			}
		}

		/// <summary>
		/// Appointments arriving in Deleted Items are handed to DeleteAppointment unless they
		/// belong to an excluded calendar.
		/// </summary>
		private void DelFolder_ItemAdd(object item)
		{
			Utils.LogMethodName("");
			var at = Utils.GetAppointmentItem(item);
			if (at == null) return;
			if (at.IsExcludedCalendar())
				return;
			OlevManager.DeleteAppointment(at);
		}

		/// <summary>
		/// Every change to an item in Deleted Items is passed to DeleteAppointment, and then the
		/// COM reference is released.
		/// </summary>
		private void DelFolder_ItemChange(object item)
		{
			Utils.LogMethodName("");
			var at = Utils.GetAppointmentItem(item);
			OlevManager.DeleteAppointment(at);
			at.ReleaseComObject();
		}

		private void Appointments_ItemAdd(object item)
		{
			Utils.LogMethodName("");
			try
			{
				var at = Utils.GetAppointmentItem(item);
				if (at == null) return;
				if (!at.CanAccessProperty()) return;
				// A null event makes HasValue false. So an appointment with no event data, or one
				// not yet flagged, gets default values and is marked as a WelriBex appointment,
				// while flagged ones are left alone.
				var iswelriBexAppt = at.GetEvent()?.IsWelriBexAppointment;
				if (iswelriBexAppt.HasValue == false || iswelriBexAppt.Value == false)
				{
					var ev = new Event(at);
					OlevManager.SetDefaultValues(ev);
					ev.IsWelriBexAppointment = true;
					at.UpdateEvent(ev);
				}
			}
			catch (Exception ex)
			{
				Log.Warning(ex, "System.Exception Appointments_ItemAdd");
			}
		}

		private void Appointments_ItemChange(object item)
		{
			Utils.LogMethodName("");
			try
			{
				var at = Utils.GetAppointmentItem(item);
				if (at == null) return;
				if (!at.CanAccessProperty()) return;
			}
			catch (Exception ex)
			{
				Log.Warning(ex, "System.Exception Appointments_ItemChange");
			}
		}

		/// <summary>
		/// ItemRemove passes no item, so the explorer selection is taken as the removed
		/// appointment, unless it still lies in one of the calendars.
		/// </summary>
		private void Appointments_ItemRemove()
		{
			Utils.LogMethodName("");
			var explorer = Globals.ThisAddIn.Application.ActiveExplorer();
			var at = Utils.GetAppointmentItem(explorer?.Selection);
			// For example, an appointment moved to Deleted Items has that folder as its parent.
			// That EntryID matches no calendar, so the appointment is deleted.
			if (!at.CanAccessProperty() || !CalendarFolderList.Any(x => x.EntryID == (at.Parent as Outlook.MAPIFolder)?.EntryID))
				OlevManager.DeleteAppointment(at);
			at.ReleaseComObject();
		}

		#region API Health Checks

		private void Gateway_HealthChanged(object sender, EventArgs e)
		{
			if (Gateway.IsHealthy)
			{}
		}

		#endregion

		/// <summary>
		/// Because the configured logger reads this switch, a new level applies at once without
		/// rebuilding the logger.
		/// </summary>
		internal void SetLoggingLevelSwitch(LogEventLevel logEventLevel)
		{
			_loggingLevelSwitch.MinimumLevel = logEventLevel;
		}
		#region VSTO generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InternalStartup()
		{
			Utils.LogMethodName("");
			// FinishInitialization calls this before OnStartup, so these handlers are attached
			// before Startup fires.
			this.Startup += new EventHandler(ThisAddIn_Startup);
			this.Shutdown += new EventHandler(ThisAddIn_Shutdown);
		}
		#endregion

		#region IDataHost Members

		[DebuggerNonUserCode]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		private bool NeedsFill(string MemberName)
		{
			return this.DataHost.NeedsFill(this, MemberName);
		}
		#endregion

		#region Ribbon
		/// <summary>
		/// Outlook asks for the ribbon through this override, and each call returns a new
		/// RibbonWelriBex.
		/// </summary>
		protected override Office.IRibbonExtensibility CreateRibbonExtensibilityObject()
		{
			return new RibbonWelriBex();
		}
		#endregion 

	}
}
