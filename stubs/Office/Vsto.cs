// Stand-in for the VSTO runtime (Microsoft.Office.Tools, .Outlook, .Ribbon and
// Microsoft.VisualStudio.Tools.Applications.Runtime): the add-in base class, its factory, the custom
// task panes and the ribbon collection. The host program plays the part of Office's loader.
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Office.Core;

namespace Microsoft.VisualStudio.Tools.Applications.Runtime
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class StartupObjectAttribute : Attribute
	{
		public StartupObjectAttribute(int index) { Index = index; }
		public int Index { get; }
	}

	/// <summary>The cached-data host; Outlook add-ins have none, so the base hands out null.</summary>
	public interface ICachedDataHost
	{
		bool IsCacheInitialized { get; }
		void FillCachedData(object hostItem);
		void StartCaching(object hostItem, string memberName);
		void StopCaching(object hostItem, string memberName);
		bool IsCached(object hostItem, string memberName);
		bool NeedsFill(object hostItem, string memberName);
	}

	/// <summary>What the loader calls on an add-in, in this order.</summary>
	public interface IOfficeEntryPoint
	{
		void Initialize();
		void InitializeDataBindings();
		void FinishInitialization();
		void Shutdown();
		IRibbonExtensibility RibbonExtensibility { get; }
	}
}

namespace Microsoft.Office.Tools
{
	public class CustomTaskPane : IDisposable
	{
		private bool _visible;

		internal CustomTaskPane(UserControl control, object window)
		{
			Control = control;
			Window = window;
		}

		public UserControl Control { get; }
		public object Window { get; }

		/// <summary>A visible pane shows its control in the task pane area of its window.</summary>
		public bool Visible
		{
			get => _visible;
			set
			{
				if (_visible == value) return;
				_visible = value;
				var area = (Window as Interop.Outlook.IPaneWindow)?.TaskPaneArea;
				if (area != null)
				{
					if (value)
					{
						Control.Dock = DockStyle.Fill;
						area.Controls.Add(Control);
						area.Width = Control.Width;
					}
					else
						area.Controls.Remove(Control);
					area.Visible = area.Controls.Count > 0;
				}
			}
		}

		public int Width
		{
			get => Control.Width;
			set
			{
				Control.Width = value;
				var area = (Window as Interop.Outlook.IPaneWindow)?.TaskPaneArea;
				if (area != null && _visible) area.Width = value;
			}
		}

		public void Dispose() => Visible = false;
	}

	public class CustomTaskPaneCollection : List<CustomTaskPane>, IDisposable
	{
		public CustomTaskPane Add(UserControl control, string title, object window)
		{
			var pane = new CustomTaskPane(control, window);
			base.Add(pane);
			return pane;
		}

		public new bool Remove(CustomTaskPane pane)
		{
			pane.Dispose();
			return base.Remove(pane);
		}

		public void BeginInit() { }
		public void EndInit() { }

		public void Dispose()
		{
			ForEach(x => x.Dispose());
			Clear();
		}
	}
}

namespace Microsoft.Office.Tools.Outlook
{
	using Microsoft.Office.Tools.Ribbon;
	using Microsoft.VisualStudio.Tools.Applications.Runtime;

	public class Factory
	{
		private readonly RibbonFactory _ribbonFactory = new RibbonFactory();

		public CustomTaskPaneCollection CreateCustomTaskPaneCollection(IServiceProvider hostContext, object hostItem, string primaryCookie, string identifier, object containerComponent)
			=> new CustomTaskPaneCollection();

		public RibbonFactory GetRibbonFactory() => _ribbonFactory;
	}

	public abstract class OutlookAddInBase : IOfficeEntryPoint
	{
		private readonly IServiceProvider _serviceProvider;
		private IRibbonExtensibility _ribbon;

		protected OutlookAddInBase(Factory factory, IServiceProvider serviceProvider, string primaryCookie, string identifier)
		{
			_serviceProvider = serviceProvider;
		}

		public event EventHandler Startup;
		public event EventHandler Shutdown;

		protected ICachedDataHost DataHost => null;

		protected virtual void Initialize() { }
		protected virtual void InitializeDataBindings() { }
		protected virtual void FinishInitialization() { }
		protected virtual void OnStartup() => Startup?.Invoke(this, EventArgs.Empty);
		protected virtual void OnShutdown() => Shutdown?.Invoke(this, EventArgs.Empty);
		protected virtual IRibbonExtensibility CreateRibbonExtensibilityObject() => null;

		protected T GetHostItem<T>(Type type, string name) => (T)_serviceProvider.GetService(type);

		protected void BeginInit() { }
		protected void EndInit() { }

		void IOfficeEntryPoint.Initialize() => Initialize();
		void IOfficeEntryPoint.InitializeDataBindings() => InitializeDataBindings();
		void IOfficeEntryPoint.FinishInitialization() => FinishInitialization();
		void IOfficeEntryPoint.Shutdown() => OnShutdown();
		IRibbonExtensibility IOfficeEntryPoint.RibbonExtensibility => _ribbon ??= CreateRibbonExtensibilityObject();
	}
}

namespace Microsoft.Office.Tools.Ribbon
{
	public interface IRibbonExtension { }

	public class RibbonFactory { }

	/// <summary>Holds the designer ribbons; the add-in's ribbon is an XML one, so it stays empty.</summary>
	public abstract class RibbonCollectionBase
	{
		private readonly List<IRibbonExtension> _ribbons = new List<IRibbonExtension>();

		protected RibbonCollectionBase(RibbonFactory factory) { }

		public T GetRibbon<T>()
		{
			foreach (var ribbon in _ribbons)
				if (ribbon is T found) return found;
			return default;
		}

		public IRibbonExtension GetRibbon(Type type) => _ribbons.Find(type.IsInstanceOfType);

		protected T GetRibbonContextCollection<T>(object context) where T : RibbonCollectionBase => this as T;
	}
}
