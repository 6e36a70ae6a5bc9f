// Stand-in for Outlook as the host of the add-in: loads the add-in assembly named on the command line,
// starts it as VSTO does, and shows an Explorer and Inspectors built on the Outlook stand-in, with the
// add-in's ribbon and task panes. Usage: OutlookHost.exe <path>/WelriBex.dll [mailbox.json]
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Tools.Outlook;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using OutlookApp = Microsoft.Office.Interop.Outlook.Application;
using WinApp = System.Windows.Forms.Application;

namespace OutlookHost
{
	public static class Program
	{
		[STAThread]
		public static int Main(string[] args)
		{
			if (args.Length < 1)
			{
				Console.Error.WriteLine("Usage: OutlookHost.exe <path>/WelriBex.dll [mailbox.json]");
				return 2;
			}
			WinApp.EnableVisualStyles();
			SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
			OutlookApp.UseCurrentThreadForEvents();

			var mailbox = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mailbox.json");
			var app = Mailbox.Load(mailbox);
			var explorerWindow = new ExplorerWindow(app, app.ActiveExplorer());
			app.Inspectors.NewInspector += inspector => new InspectorWindow(app.Inspectors, inspector);

			var addIn = Load(Path.GetFullPath(args[0]), app);
			var ribbon = addIn.RibbonExtensibility;
			if (ribbon != null)
				Ribbon.Load(ribbon);
			explorerWindow.ShowRibbon();
			explorerWindow.FormClosed += (s, e) => addIn.Shutdown();
			WinApp.Run(explorerWindow);
			return 0;
		}

		/// <summary>What Office's VSTO loader does: create the add-in and run its start-up sequence.</summary>
		public static IOfficeEntryPoint Load(string assemblyPath, OutlookApp app)
		{
			// Office starts an add-in with its own folder as its application base.
			var folder = Path.GetDirectoryName(assemblyPath);
			Environment.CurrentDirectory = folder;
			AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
			{
				var file = Path.Combine(folder, new AssemblyName(e.Name).Name + ".dll");
				return File.Exists(file) ? Assembly.LoadFrom(file) : null;
			};
			var assembly = Assembly.LoadFrom(assemblyPath);
			// This stub takes the first concrete OutlookAddInBase subclass it finds, while VSTO
			// starts the entry point class named in the add-in's deployment manifest.
			var type = assembly.GetTypes().First(t => typeof(OutlookAddInBase).IsAssignableFrom(t) && !t.IsAbstract);
			var addIn = (IOfficeEntryPoint)Activator.CreateInstance(type, new Factory(), new Services(app));
			addIn.Initialize();
			addIn.InitializeDataBindings();
			addIn.FinishInitialization();
			return addIn;
		}

		private class Services : IServiceProvider
		{
			private readonly OutlookApp _app;
			public Services(OutlookApp app) { _app = app; }
			public object GetService(Type serviceType) => serviceType == typeof(OutlookApp) ? _app : null;
		}
	}

	/// <summary>The add-in's ribbon as Office drives it: XML per window type, callbacks by name.</summary>
	public class Ribbon : IRibbonUI
	{
		private static Ribbon _instance;
		private IRibbonExtensibility _callbacks;

		public static event EventHandler Invalidated;

		public static void Load(IRibbonExtensibility ribbon)
		{
			_instance = new Ribbon { _callbacks = ribbon };
			var onLoad = XDocument.Parse(ribbon.GetCustomUI("Microsoft.Outlook.Explorer")).Root.Attribute("onLoad")?.Value;
			if (onLoad != null) _instance.Call(onLoad, _instance);
		}

		public void Invalidate() => Invalidated?.Invoke(this, EventArgs.Empty);

		/// <summary>A strip of the ribbon's buttons and dialog launchers for one window.</summary>
		public static System.Windows.Forms.Control Strip(string ribbonId, object context)
		{
			var strip = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 56, BackColor = SystemColors.ControlLight };
			var xml = _instance?._callbacks.GetCustomUI(ribbonId);
			if (string.IsNullOrEmpty(xml)) return strip;
			// Only button elements are rendered, including those inside a dialogBoxLauncher;
			// Office renders every ribbon control type, which this stub skips.
			foreach (var element in XDocument.Parse(xml).Descendants().Where(x => x.Name.LocalName == "button"))
			{
				var control = new RibbonControl(element.Attribute("id")?.Value, context);
				var launcher = element.Parent.Name.LocalName == "dialogBoxLauncher";
				var button = new Button { AutoSize = true, Height = 48, TextImageRelation = TextImageRelation.ImageAboveText, Name = control.Id };
				void Refresh()
				{
					button.Text = launcher ? "\u2198" : _instance.Read<string>(element, "label", "getLabel", control) ?? control.Id;
					button.Image = launcher ? null : _instance.Read<Image>(element, "image", "getImage", control);
				}
				Refresh();
				EventHandler invalidated = (s, e) => { if (button.IsHandleCreated) button.BeginInvoke((Action)Refresh); };
				Invalidated += invalidated;
				button.Disposed += (s, e) => Invalidated -= invalidated;
				var onAction = element.Attribute("onAction")?.Value;
				if (onAction != null) button.Click += (s, e) => _instance.Call(onAction, control);
				strip.Controls.Add(button);
			}
			return strip;
		}

		private T Read<T>(XElement element, string fixedName, string callbackName, IRibbonControl control) where T : class
		{
			var callback = element.Attribute(callbackName)?.Value;
			if (callback != null) return Call(callback, control) as T;
			return element.Attribute(fixedName)?.Value as T;
		}

		private object Call(string method, object argument) => _callbacks.GetType().GetMethod(method).Invoke(_callbacks, new[] { argument });

		private class RibbonControl : IRibbonControl
		{
			public RibbonControl(string id, object context) { Id = id; Context = context; }
			public string Id { get; }
			public object Context { get; }
			/// <summary>
			/// Always empty in this stub, while Office returns the control's tag attribute from the
			/// ribbon XML.
			/// </summary>
			public string Tag => "";
		}
	}

	/// <summary>The calendar: its appointments, the user's actions on them and the task pane area.</summary>
	public class ExplorerWindow : Form
	{
		private readonly OutlookApp _app;
		private readonly Explorer _explorer;
		private readonly ListView _list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false };
		private readonly Panel _paneArea = new Panel { Dock = DockStyle.Right, Width = 320, Visible = false };

		public ExplorerWindow(OutlookApp app, Explorer explorer)
		{
			_app = app;
			_explorer = explorer;
			Text = explorer.Caption + " - Outlook stand-in";
			Size = new Size(1000, 640);
			explorer.TaskPaneArea = _paneArea;
			_list.Columns.Add("Subject", 300);
			_list.Columns.Add("Start", 150);
			_list.Columns.Add("End", 150);
			_list.SelectedIndexChanged += (s, e) => _explorer.Select(_list.SelectedItems.Cast<ListViewItem>().Select(x => x.Tag).ToArray());
			_list.DoubleClick += (s, e) => Open();

			var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36 };
			foreach (var (text, action) in new (string, Action)[] { ("New", New), ("Open", Open), ("Delete", Delete), ("Copy", _explorer.Copy), ("Paste", _explorer.Paste) })
			{
				var button = new Button { Text = text, Name = "button" + text };
				button.Click += (s, e) => action();
				actions.Controls.Add(button);
			}
			Controls.Add(_list);
			Controls.Add(_paneArea);
			Controls.Add(actions);

			var items = explorer.CurrentFolder.Items;
			items.ItemAdd += item => Fill();
			items.ItemChange += item => Fill();
			items.ItemRemove += Fill;
			Fill();
		}

		public void ShowRibbon() => Controls.Add(Ribbon.Strip("Microsoft.Outlook.Explorer", _explorer));

		private AppointmentItem Selected => _list.SelectedItems.Count > 0 ? _list.SelectedItems[0].Tag as AppointmentItem : null;

		private void Fill()
		{
			var selected = Selected;
			_list.BeginUpdate();
			_list.Items.Clear();
			foreach (var at in _explorer.CurrentFolder.Items.OfType<AppointmentItem>().OrderBy(x => x.Start))
			{
				var row = new ListViewItem(new[] { at.Subject + (at.IsRecurring ? " (series)" : ""), at.Start.ToString("g"), at.End.ToString("g") }) { Tag = at };
				_list.Items.Add(row);
				row.Selected = at == selected;
			}
			_list.EndUpdate();
		}

		private void New() => ((AppointmentItem)_explorer.CurrentFolder.Items.Add(OlItemType.olAppointmentItem)).GetInspector(_app);

		private void Open() => Selected?.GetInspector(_app);

		private void Delete() => Selected?.Delete();
	}

	/// <summary>One appointment: subject, start and end, Save, and closing; its own ribbon and task pane area.</summary>
	public class InspectorWindow : Form
	{
		public InspectorWindow(Inspectors inspectors, Inspector inspector)
		{
			var item = (AppointmentItem)inspector.CurrentItem;
			Text = inspector.Caption;
			Size = new Size(800, 520);
			var paneArea = new Panel { Dock = DockStyle.Right, Width = 320, Visible = false };
			inspector.TaskPaneArea = paneArea;

			var fields = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(8) };
			var subject = new TextBox { Text = item.Subject, Width = 300, Name = "subject" };
			var start = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd HH:mm", Value = item.Start, Name = "start" };
			var end = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd HH:mm", Value = item.End, Name = "end" };
			subject.Leave += (s, e) => { if (item.Subject != subject.Text) item.Subject = subject.Text; };
			start.ValueChanged += (s, e) => { if (item.Start != start.Value) { item.Start = start.Value; end.Value = item.End; } };
			end.ValueChanged += (s, e) => { if (item.End != end.Value) item.End = end.Value; };
			var save = new Button { Text = "Save", Name = "buttonSave" };
			save.Click += (s, e) => { item.Subject = subject.Text; item.Save(); };
			fields.Controls.AddRange(new System.Windows.Forms.Control[] { new Label { Text = "Subject" }, subject, new Label { Text = "Start" }, start, new Label { Text = "End" }, end, new Label(), save });

			Controls.Add(fields);
			Controls.Add(paneArea);
			Controls.Add(Ribbon.Strip("Microsoft.Outlook.Appointment", inspector));
			FormClosing += (s, e) =>
			{
				inspector.Close(OlInspectorClose.olDiscard);
				e.Cancel = inspectors.Contains(inspector);
			};
			Shown += (s, e) => inspector.Display();
			Show();
		}
	}
}
