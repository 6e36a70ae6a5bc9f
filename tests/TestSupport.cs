using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;
using WelriBexShared;
using Application = Microsoft.Office.Interop.Outlook.Application;

namespace WelriBex.Tests
{
	/// <summary>The server stand-in on a free loopback port, its data changed as a test needs.</summary>
	public sealed class TestServer : IDisposable
	{
		private readonly WelriBexServer.Server _server;
		private bool _disposed;

		public TestServer(Action<JsonNode> change = null, int port = 0)
		{
			var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server.json")));
			change?.Invoke(data);
			var file = Path.GetTempFileName();
			File.WriteAllText(file, data.ToJsonString());
			Port = port == 0 ? FreePort() : port;
			_server = new WelriBexServer.Server(file, Port);
			_server.Start();
			AppSettingsClass.UriBase = Uri;
		}

		public int Port { get; }
		public string Uri => $"http://127.0.0.1:{Port}/api/";

		public static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		public void Dispose()
		{
			if (_disposed) return;
			_disposed = true;
			_server.Dispose();
		}
	}

	/// <summary>Starts the add-in as the host stand-in does, in a fresh mailbox, against a server stand-in.</summary>
	public static class AddIn
	{
		public const string ActivationCode = "WB-DEMO-1001";

		public static void ResetSettings()
		{
			Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Weldevo\WelriBex", false);
			AppSettingsClass.ExcludedByAdmin.Clear();
		}

		/// <summary>With only an activation code in the registry, as the installer leaves it.</summary>
		public static Application Start(TestServer server, string mailbox = null)
		{
			AppSettingsClass.ActivationCode = ActivationCode;
			var dir = AppDomain.CurrentDomain.BaseDirectory;
			File.WriteAllText(Path.Combine(dir, "appsettings.Test.json"), new JsonObject
			{
				["AppSettings"] = new JsonObject { ["UriBase"] = server.Uri, ["IpAddressProbe"] = "127.0.0.1" },
				["Serilog"] = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "appsettings.Development.json")))["Serilog"].DeepClone(),
			}.ToJsonString());
			AppSettingsClass.EnvironmentName = "Test";

			var app = mailbox == null ? Mailbox.Load(Path.Combine(dir, "mailbox.json")) : Mailbox.Parse(mailbox);
			SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
			var addIn = OutlookHost.Program.Load(typeof(ThisAddIn).Assembly.Location, app);
			OutlookHost.Ribbon.Load(addIn.RibbonExtensibility);
			Pump(() => Globals.ThisAddIn.Application == app && Globals.ThisAddIn.ItemsList != null);
			Pump(() => false, 300);
			return app;
		}

		/// <summary>Runs the UI thread's messages until the condition holds.</summary>
		public static void Pump(Func<bool> condition, int milliseconds = 15000)
		{
			var end = DateTime.Now.AddMilliseconds(milliseconds);
			while (!condition() && DateTime.Now < end)
			{
				System.Windows.Forms.Application.DoEvents();
				Thread.Sleep(20);
			}
		}

		public static MAPIFolder Calendar(this Application app) => app.Session.GetDefaultFolder(OlDefaultFolders.olFolderCalendar);

		public static AppointmentItem Appointment(this Application app, string subject) =>
			app.Calendar().Items.OfType<AppointmentItem>().First(x => x.Subject == subject);

		/// <summary>A new appointment saved to the calendar, as the user makes it.</summary>
		public static AppointmentItem NewAppointment(this Application app, string subject, DateTime start, int minutes = 60)
		{
			var at = (AppointmentItem)app.Calendar().Items.Add(OlItemType.olAppointmentItem);
			at.Subject = subject;
			at.Start = start;
			at.End = start.AddMinutes(minutes);
			at.Save();
			return at;
		}

		/// <summary>The task pane the add-in shows for the selected or opened appointment.</summary>
		public static AppointmentControl Pane() => (AppointmentControl)Globals.ThisAddIn.CustomTaskPanes.Single(x => x.Visible).Control;

		/// <summary>A click, whether or not the control is on screen.</summary>
		public static void Click(Control control) =>
			typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(control, new object[] { EventArgs.Empty });

		/// <summary>Runs the action, closing each message box it shows; the boxes' messages.</summary>
		public static List<string> CloseMessageBoxes(System.Action action)
		{
			var messages = new List<string>();
			using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
			{
				timer.Tick += (sender, e) =>
				{
					foreach (var box in System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(x => x.GetType().Name == "MessageBoxForm").ToList())
					{
						messages.Add((string)box.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(box));
						box.Close();
					}
				};
				timer.Start();
				action();
			}
			return messages;
		}

		public static T Find<T>(this Control control, string name) where T : Control => (T)control.Controls.Find(name, true).Single();
	}
}
