// Stand-in for Outlook's object model (Microsoft.Office.Interop.Outlook): the members the add-in and
// WelriBexShared call, behaving as Outlook does for them. The mailbox is read from a JSON file
// (Mailbox.cs); the host program (Host/) shows it and raises the events a user's actions raise.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace Microsoft.Office.Interop.Outlook
{
	public enum OlDefaultFolders { olFolderDeletedItems = 3, olFolderCalendar = 9, olFolderContacts = 10 }
	public enum OlItemType { olAppointmentItem = 1, olContactItem = 2 }
	public enum OlRecurrenceState { olApptNotRecurring = 0, olApptMaster = 1, olApptOccurrence = 2, olApptException = 3 }
	public enum OlMeetingStatus { olNonMeeting = 0, olMeeting = 1, olMeetingReceived = 3, olMeetingCanceled = 5, olMeetingReceivedAndCanceled = 7 }
	public enum OlResponseStatus { olResponseNone = 0, olResponseOrganized = 1, olResponseTentative = 2, olResponseAccepted = 3, olResponseDeclined = 4, olResponseNotResponded = 5 }
	public enum OlRecurrenceType { olRecursDaily = 0, olRecursWeekly = 1, olRecursMonthly = 2, olRecursYearly = 5 }
	public enum OlUserPropertyType { olText = 1, olNumber = 3, olDateTime = 5, olYesNo = 6 }
	public enum OlInspectorClose { olSave = 0, olDiscard = 1, olPromptForSave = 2 }

	public delegate void ItemEvents_10_WriteEventHandler(ref bool Cancel);
	public delegate void ItemEvents_10_AfterWriteEventHandler();
	public delegate void ItemEvents_10_PropertyChangeEventHandler(string Name);
	public delegate void ItemEvents_10_BeforeDeleteEventHandler(object Item, ref bool Cancel);
	public delegate void ItemEvents_10_CloseEventHandler(ref bool Cancel);
	public delegate void ItemEvents_10_UnloadEventHandler();
	public delegate void ItemEvents_10_BeforeAutoSaveEventHandler(ref bool Cancel);
	public delegate void ItemsEvents_ItemAddEventHandler(object Item);
	public delegate void ItemsEvents_ItemChangeEventHandler(object Item);
	public delegate void ItemsEvents_ItemRemoveEventHandler();
	public delegate void ExplorerEvents_10_SelectionChangeEventHandler();
	public delegate void ExplorerEvents_10_BeforeItemCopyEventHandler(ref bool Cancel);
	public delegate void ExplorerEvents_10_BeforeItemPasteEventHandler(ref object ClipboardContent, MAPIFolder Target, ref bool Cancel);
	public delegate void ExplorerEvents_10_BeforeViewSwitchEventHandler(object NewView, ref bool Cancel);
	public delegate void ExplorerEvents_10_BeforeFolderSwitchEventHandler(object NewFolder, ref bool Cancel);
	public delegate void ExplorerEvents_10_ViewSwitchEventHandler();
	public delegate void ExplorerEvents_10_FolderSwitchEventHandler();
	public delegate void InspectorEvents_10_ActivateEventHandler();
	public delegate void InspectorEvents_10_CloseEventHandler();
	public delegate void InspectorsEvents_NewInspectorEventHandler(Inspector Inspector);

	public interface ItemEvents_10_Event
	{
		event ItemEvents_10_WriteEventHandler Write;
		event ItemEvents_10_AfterWriteEventHandler AfterWrite;
		event ItemEvents_10_PropertyChangeEventHandler PropertyChange;
		event ItemEvents_10_BeforeDeleteEventHandler BeforeDelete;
		event ItemEvents_10_CloseEventHandler Close;
		event ItemEvents_10_UnloadEventHandler Unload;
		event ItemEvents_10_BeforeAutoSaveEventHandler BeforeAutoSave;
	}

	public interface ItemsEvents_Event
	{
		event ItemsEvents_ItemAddEventHandler ItemAdd;
		event ItemsEvents_ItemChangeEventHandler ItemChange;
		event ItemsEvents_ItemRemoveEventHandler ItemRemove;
	}

	public interface ExplorerEvents_10_Event
	{
		event ExplorerEvents_10_SelectionChangeEventHandler SelectionChange;
		event ExplorerEvents_10_BeforeItemCopyEventHandler BeforeItemCopy;
		event ExplorerEvents_10_BeforeItemPasteEventHandler BeforeItemPaste;
		event ExplorerEvents_10_BeforeViewSwitchEventHandler BeforeViewSwitch;
		event ExplorerEvents_10_BeforeFolderSwitchEventHandler BeforeFolderSwitch;
		event ExplorerEvents_10_ViewSwitchEventHandler ViewSwitch;
		event ExplorerEvents_10_FolderSwitchEventHandler FolderSwitch;
	}

	public interface InspectorEvents_10_Event
	{
		event InspectorEvents_10_ActivateEventHandler Activate;
		event InspectorEvents_10_CloseEventHandler Close;
	}

	/// <summary>A window that shows custom task panes: the host sets the area they dock in.</summary>
	public interface IPaneWindow
	{
		Control TaskPaneArea { get; set; }
	}

	public class Application
	{
		private static SynchronizationContext _ui;
		private static int _uiThread;

		public Application()
		{
			Session = new NameSpace();
			Explorers = new Explorers();
			Inspectors = new Inspectors();
		}

		public NameSpace Session { get; }
		public Explorers Explorers { get; }
		public Inspectors Inspectors { get; }
		public Core.LanguageSettings LanguageSettings { get; } = new Core.LanguageSettings();

		/// <summary>
		/// The type argument is ignored and this Session is always returned, whereas Outlook
		/// supports only "MAPI" as the namespace type.
		/// </summary>
		public NameSpace GetNamespace(string type) => Session;
		/// <summary>
		/// Returns the first Explorer in the collection, not the one that has focus as in Outlook,
		/// and gives null when none has been added.
		/// </summary>
		public Explorer ActiveExplorer() => Explorers.Count > 0 ? Explorers[1] : null;
		/// <summary>
		/// Returns the most recently opened Inspector still open, not the topmost window as in
		/// Outlook.
		/// </summary>
		public Inspector ActiveInspector() => Inspectors.LastOrDefault();

		/// <summary>Events run on the thread that called this, as Outlook raises them on its UI thread.</summary>
		public static void UseCurrentThreadForEvents()
		{
			_ui = SynchronizationContext.Current;
			_uiThread = Thread.CurrentThread.ManagedThreadId;
		}

		/// <summary>
		/// Calls each handler in turn; what one throws stays with the add-in (COM hands Outlook an error
		/// code), so the others still run. Returns the arguments, with what handlers set through ref.
		/// </summary>
		internal static object[] Raise(Delegate handlers, params object[] args)
		{
			void RaiseAll()
			{
				foreach (var handler in handlers?.GetInvocationList() ?? new Delegate[0])
				{
					try { handler.DynamicInvoke(args); }
					catch (System.Reflection.TargetInvocationException ex) { Console.Error.WriteLine($"{handler.Method.Name}: {ex.InnerException}"); }
				}
			}
			if (_ui == null || Thread.CurrentThread.ManagedThreadId == _uiThread)
				RaiseAll();
			else
				_ui.Send(_ => RaiseAll(), null);
			return args;
		}
	}

	public class NameSpace
	{
		internal NameSpace() { }

		public Stores Stores { get; } = new Stores();
		/// <summary>The address book that Recipient.Resolve looks names and addresses up in.</summary>
		public List<AddressEntry> Directory { get; } = new List<AddressEntry>();

		public MAPIFolder GetDefaultFolder(OlDefaultFolders folder) => Stores[1].GetDefaultFolder(folder);
		public Recipient CreateRecipient(string recipientName) => new Recipient(this, recipientName);
	}

	public class OutlookCollection<T> : IEnumerable<T>
	{
		internal readonly List<T> List = new List<T>();

		public int Count => List.Count;
		/// <summary>Outlook's collections count from 1.</summary>
		public T this[int index] => List[index - 1];
		public IEnumerator<T> GetEnumerator() => List.ToList().GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public class Stores : OutlookCollection<Store>
	{
		/// <summary>
		/// Outlook's Stores collection has no Add method, since stores are attached through the
		/// namespace; here a store is created empty with only its three default folders.
		/// </summary>
		public Store Add(string displayName)
		{
			var store = new Store(displayName);
			List.Add(store);
			return store;
		}
	}

	public class Store
	{
		private readonly Dictionary<OlDefaultFolders, MAPIFolder> _defaults = new Dictionary<OlDefaultFolders, MAPIFolder>();

		internal Store(string displayName)
		{
			DisplayName = displayName;
			StoreID = Guid.NewGuid().ToString("N").ToUpper();
			Root = new MAPIFolder(this, null, displayName, OlItemType.olAppointmentItem);
			_defaults[OlDefaultFolders.olFolderCalendar] = Root.Folders.Add("Calendar", OlItemType.olAppointmentItem);
			_defaults[OlDefaultFolders.olFolderContacts] = Root.Folders.Add("Contacts", OlItemType.olContactItem);
			_defaults[OlDefaultFolders.olFolderDeletedItems] = Root.Folders.Add("Deleted Items", OlItemType.olAppointmentItem);
		}

		internal MAPIFolder Root { get; }
		public string DisplayName { get; }
		public string StoreID { get; }
		/// <summary>
		/// Only Calendar, Contacts and Deleted Items are created, so asking for any other default
		/// folder throws KeyNotFoundException, where Outlook returns that folder of the store.
		/// </summary>
		public MAPIFolder GetDefaultFolder(OlDefaultFolders folder) => _defaults[folder];
	}

	public class MAPIFolder
	{
		internal MAPIFolder(Store store, MAPIFolder parent, string name, OlItemType itemType)
		{
			Store = store;
			Parent = parent;
			Name = name;
			DefaultItemType = itemType;
			EntryID = Guid.NewGuid().ToString("N").ToUpper();
			Items = new Items(this);
			Folders = new Folders(this);
		}

		public Store Store { get; }
		public object Parent { get; }
		public string Name { get; }
		public string EntryID { get; }
		public OlItemType DefaultItemType { get; }
		public Items Items { get; }
		public Folders Folders { get; }
		public string FullFolderPath => (Parent as MAPIFolder)?.FullFolderPath + "\\" + (Parent == null ? "\\" + Name : Name);
		internal bool IsDeletedItems => Store.GetDefaultFolder(OlDefaultFolders.olFolderDeletedItems) == this;
	}

	public class Folders : OutlookCollection<MAPIFolder>
	{
		private readonly MAPIFolder _owner;

		internal Folders(MAPIFolder owner) { _owner = owner; }

		public MAPIFolder Add(string name, OlItemType type = OlItemType.olAppointmentItem)
		{
			var folder = new MAPIFolder(_owner.Store, _owner, name, type);
			List.Add(folder);
			return folder;
		}
	}

	public class Items : OutlookCollection<object>, ItemsEvents_Event
	{
		private readonly MAPIFolder _folder;

		internal Items(MAPIFolder folder) { _folder = folder; }

		/// <summary>
		/// Stored but ignored here: Restrict and enumeration never expand a recurring series into
		/// its occurrences, as Outlook does when this is true and the items are sorted by Start.
		/// </summary>
		public bool IncludeRecurrences { get; set; }
		public event ItemsEvents_ItemAddEventHandler ItemAdd;
		public event ItemsEvents_ItemChangeEventHandler ItemChange;
		public event ItemsEvents_ItemRemoveEventHandler ItemRemove;

		/// <summary>A new item belongs to the folder once it is saved.</summary>
		public object Add(object type = null)
		{
			var itemType = type is OlItemType t ? t : _folder?.DefaultItemType ?? OlItemType.olAppointmentItem;
			return itemType == OlItemType.olContactItem ? new ContactItem(_folder) : (object)new AppointmentItem(_folder);
		}

		/// <summary>
		/// Sorts ascending only and takes no Descending argument. A name that is no public property
		/// of an item sorts every item as null and keeps their order.
		/// </summary>
		public void Sort(string property)
		{
			var name = property.Trim('[', ']');
			var sorted = List.OrderBy(x => PropertyOf(x, name)).ToList();
			List.Clear();
			List.AddRange(sorted);
		}

		/// <summary>
		/// Filters on clauses of the form [Property] op value joined by AND; dates are written in the
		/// current culture, as Outlook reads them.
		/// </summary>
		public Items Restrict(string filter)
		{
			var clauses = Regex.Split(filter, @"\s+AND\s+", RegexOptions.IgnoreCase)
				.Select(c => Regex.Match(c.Trim(), @"^\[(\w+)\]\s*(<>|>=|<=|=|>|<)\s*'?([^']*)'?$"))
				.ToList();
			if (clauses.Any(m => !m.Success))
				throw new COMException("Cannot parse condition: " + filter);
			var result = new Items(null);
			result.List.AddRange(List.Where(item => clauses.All(m => Matches(item, m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value))));
			return result;
		}

		private static bool Matches(object item, string property, string op, string text)
		{
			var value = PropertyOf(item, property);
			IComparable other = value switch
			{
				DateTime _ => DateTime.Parse(text, CultureInfo.CurrentCulture),
				bool _ => bool.Parse(text),
				int _ => int.Parse(text),
				_ => text,
			};
			int c = ((IComparable)value)?.CompareTo(other) ?? -1;
			return op switch { "=" => c == 0, "<>" => c != 0, ">" => c > 0, "<" => c < 0, ">=" => c >= 0, _ => c <= 0 };
		}

		private static object PropertyOf(object item, string name) => item.GetType().GetProperty(name)?.GetValue(item);

		internal void Added(object item)
		{
			List.Add(item);
			Application.Raise(ItemAdd, item);
		}

		internal void Changed(object item) => Application.Raise(ItemChange, item);

		internal void Removed(object item)
		{
			List.Remove(item);
			Application.Raise(ItemRemove);
		}
	}

	/// <summary>What appointments and contacts share: their fields, user properties, saving and deleting.</summary>
	public abstract class OutlookItem : ItemEvents_10_Event
	{
		private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
		private bool _saved;
		private object _parent;

		protected OutlookItem(object parent)
		{
			_parent = parent;
			_values["EntryID"] = Guid.NewGuid().ToString("N").ToUpper();
			_values["CreationTime"] = _values["LastModificationTime"] = DateTime.Now;
			UserProperties = new UserProperties(this);
		}

		internal bool IsDeleted { get; private set; }
		internal bool IsStored => Folder?.Items.List.Contains(this) ?? false;
		internal MAPIFolder Folder => _parent as MAPIFolder;

		public event ItemEvents_10_WriteEventHandler Write;
		public event ItemEvents_10_AfterWriteEventHandler AfterWrite;
		public event ItemEvents_10_PropertyChangeEventHandler PropertyChange;
		public event ItemEvents_10_BeforeDeleteEventHandler BeforeDelete;
		event ItemEvents_10_CloseEventHandler ItemEvents_10_Event.Close { add => _close += value; remove => _close -= value; }
		public event ItemEvents_10_UnloadEventHandler Unload;
		public event ItemEvents_10_BeforeAutoSaveEventHandler BeforeAutoSave;
		private ItemEvents_10_CloseEventHandler _close;

		public UserProperties UserProperties { get; }
		public object Parent { get { Alive(); return _parent; } }
		public string EntryID => Get<string>();
		public DateTime CreationTime => Get<DateTime>();
		public DateTime LastModificationTime => Get<DateTime>();
		public string Subject { get => Get<string>(); set => Set(value); }
		public bool Saved { get { Alive(); return _saved; } }

		internal void Alive()
		{
			if (IsDeleted) throw new COMException("The item has been moved or deleted.", unchecked((int)0x8004010A));
		}

		protected T Get<T>([CallerMemberName] string name = null)
		{
			Alive();
			return _values.TryGetValue(name, out var value) ? (T)value : default;
		}

		protected void Set(object value, [CallerMemberName] string name = null)
		{
			Alive();
			_values[name] = value;
			_saved = false;
			Application.Raise(PropertyChange, name);
		}

		internal void Load(string name, object value) => _values[name] = value;

		/// <summary>Raises Write, which may cancel; a new item then joins its folder (ItemAdd), a stored one raises ItemChange.</summary>
		public void Save()
		{
			Alive();
			if ((bool)Application.Raise(Write, false)[0]) return;
			_values["LastModificationTime"] = DateTime.Now;
			_saved = true;
			if (!IsStored) Folder?.Items.Added(this);
			else Folder.Items.Changed(this);
			Application.Raise(AfterWrite);
		}

		/// <summary>BeforeDelete may cancel; the item then moves to its store's Deleted Items, and this reference goes stale.</summary>
		public void Delete()
		{
			Alive();
			if ((bool)Application.Raise(BeforeDelete, this, false)[1]) return;
			var folder = Folder;
			IsDeleted = true;
			folder?.Items.Removed(this);
			if (folder != null && !folder.IsDeletedItems)
				CopyTo(folder.Store.GetDefaultFolder(OlDefaultFolders.olFolderDeletedItems), true).Stored();
		}

		/// <summary>What an Inspector's closing raises on its item.</summary>
		internal bool RaiseClose()
		{
			var cancel = (bool)Application.Raise(_close, false)[0];
			if (!cancel) Application.Raise(Unload);
			return cancel;
		}

		/// <summary>A moved item keeps its identity; a pasted copy gets one of its own.</summary>
		internal OutlookItem CopyTo(MAPIFolder folder, bool move)
		{
			var copy = (OutlookItem)folder.Items.Add(this is ContactItem ? OlItemType.olContactItem : OlItemType.olAppointmentItem);
			foreach (var pair in _values)
				if (pair.Key != "EntryID" && (move || pair.Key != "GlobalAppointmentID")) copy._values[pair.Key] = pair.Value;
			foreach (UserProperty p in UserProperties) copy.UserProperties.Add(p.Name, p.Type).Value = p.Value;
			return copy;
		}

		internal void Stored()
		{
			_saved = true;
			Folder?.Items.Added(this);
		}
	}

	public class AppointmentItem : OutlookItem
	{
		internal AppointmentItem(object parent) : base(parent)
		{
			Load("GlobalAppointmentID", "040000008200E00074C5B7101A82E008" + "00000000" + Guid.NewGuid().ToString("N").ToUpper());
			Load("Start", DateTime.Now.Date.AddHours(DateTime.Now.Hour + 1));
			Load("End", DateTime.Now.Date.AddHours(DateTime.Now.Hour + 2));
			Load("RecurrenceState", OlRecurrenceState.olApptNotRecurring);
		}

		public string GlobalAppointmentID => Get<string>();
		public string Location { get => Get<string>(); set => Set(value); }
		public string Organizer { get => Get<string>(); set => Set(value); }
		public bool AllDayEvent { get => Get<bool>(); set => Set(value); }
		public OlMeetingStatus MeetingStatus { get => Get<OlMeetingStatus>(); set => Set(value); }
		public OlResponseStatus ResponseStatus { get => Get<OlResponseStatus>(); set => Set(value); }
		public OlRecurrenceState RecurrenceState => Get<OlRecurrenceState>();
		public bool IsRecurring => RecurrenceState != OlRecurrenceState.olApptNotRecurring;
		/// <summary>
		/// Read-only here and computed from End minus Start, while Outlook also lets Duration be
		/// set to move End.
		/// </summary>
		public int Duration => (int)(End - Start).TotalMinutes;

		/// <summary>Moving the start keeps the duration, as Outlook does.</summary>
		public DateTime Start
		{
			get => Get<DateTime>();
			set
			{
				var duration = End - Start;
				Set(value);
				Set(value + duration, nameof(End));
			}
		}

		public DateTime End { get => Get<DateTime>(); set => Set(value); }

		internal RecurrencePattern Pattern { get; set; }

		public RecurrencePattern GetRecurrencePattern()
		{
			Alive();
			if (Pattern == null)
			{
				Pattern = new RecurrencePattern(this);
				Load("RecurrenceState", OlRecurrenceState.olApptMaster);
			}
			return Pattern;
		}

		/// <summary>Opens the item in an Inspector, raising Inspectors.NewInspector.</summary>
		public Inspector GetInspector(Application application) => application.Inspectors.Open(this);

		/// <summary>A moved occurrence of this series, as its Exception holds it.</summary>
		internal AppointmentItem Occurrence(DateTime start)
		{
			var item = new AppointmentItem(this);
			foreach (var name in new[] { "Subject", "Location", "Organizer", "MeetingStatus", "ResponseStatus", "AllDayEvent", "GlobalAppointmentID" })
				item.Load(name, GetType().GetProperty(name).GetValue(this));
			item.Load("Start", start);
			item.Load("End", start + (End - Start));
			item.Load("RecurrenceState", OlRecurrenceState.olApptException);
			return item;
		}
	}

	public class RecurrencePattern
	{
		private readonly AppointmentItem _master;

		internal RecurrencePattern(AppointmentItem master)
		{
			_master = master;
			PatternStartDate = master.Start.Date;
			NoEndDate = true;
			Exceptions = new Exceptions();
		}

		public OlRecurrenceType RecurrenceType { get; set; } = OlRecurrenceType.olRecursDaily;
		public int Interval { get; set; } = 1;
		public DateTime PatternStartDate { get; set; }
		public bool NoEndDate { get; set; }
		public int Occurrences { get; set; }
		public DateTime PatternEndDate
		{
			get => NoEndDate ? new DateTime(4501, 1, 1) : PatternStartDate.AddDays(StepDays * (Occurrences - 1));
			set
			{
				NoEndDate = false;
				Occurrences = (int)((value.Date - PatternStartDate).TotalDays / StepDays) + 1;
			}
		}
		public Exceptions Exceptions { get; }

		/// <summary>
		/// Monthly and yearly patterns step by Interval days here, whereas Outlook steps by months
		/// and years. For them PatternEndDate and Occurrences therefore differ: with Occurrences 3
		/// and a monthly pattern, the end is two days after the start, not two months.
		/// </summary>
		private int StepDays => Interval * (RecurrenceType == OlRecurrenceType.olRecursWeekly ? 7 : 1);

		/// <summary>Deletes one occurrence or moves it to another start, as a user does in the calendar.</summary>
		public Exception AddException(DateTime originalDate, DateTime? newStart)
		{
			// Outlook's RecurrencePattern has no such method; there an occurrence is deleted or
			// moved through GetOccurrence, and this shortcut builds the Exception directly.
			var item = newStart == null ? null : _master.Occurrence(newStart.Value);
			var ex = new Exception(originalDate.Date, item);
			Exceptions.List.Add(ex);
			return ex;
		}
	}

	public class Exceptions : OutlookCollection<Exception> { }

	public class Exception
	{
		private readonly AppointmentItem _item;

		internal Exception(DateTime originalDate, AppointmentItem item)
		{
			OriginalDate = originalDate;
			_item = item;
		}

		public DateTime OriginalDate { get; }
		public bool Deleted => _item == null;
		public AppointmentItem AppointmentItem => _item ?? throw new COMException("The occurrence was deleted.");
	}

	public class ContactItem : OutlookItem
	{
		internal ContactItem(object parent) : base(parent) { }

		public string FullName { get => Get<string>(); set => Set(value); }
		public string CompanyName { get => Get<string>(); set => Set(value); }
		public string Email1Address { get => Get<string>(); set => Set(value); }
		public string Email1AddressType { get => Get<string>(); set => Set(value); }
		public string Email1DisplayName { get => Get<string>(); set => Set(value); }
		public string BusinessTelephoneNumber { get => Get<string>(); set => Set(value); }
	}

	public class UserProperties : OutlookCollection<UserProperty>
	{
		private readonly OutlookItem _item;

		internal UserProperties(OutlookItem item) { _item = item; }

		public UserProperty Find(string name, object custom = null)
		{
			_item.Alive();
			return List.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
		}

		public UserProperty Add(string name, OlUserPropertyType type, object addToFolderFields = null, object displayFormat = null)
		{
			_item.Alive();
			var property = Find(name) ?? new UserProperty(name, type);
			if (!List.Contains(property)) List.Add(property);
			return property;
		}
	}

	public class UserProperty
	{
		internal UserProperty(string name, OlUserPropertyType type)
		{
			Name = name;
			Type = type;
		}

		public string Name { get; }
		public OlUserPropertyType Type { get; }
		public object Value { get; set; }
	}

	public class Selection : OutlookCollection<object> { }

	public class Explorers : OutlookCollection<Explorer>
	{
		public Explorer Add(MAPIFolder folder)
		{
			var explorer = new Explorer(folder);
			List.Add(explorer);
			return explorer;
		}
	}

	public class Explorer : ExplorerEvents_10_Event, IPaneWindow
	{
		private object[] _clipboard;

		internal Explorer(MAPIFolder folder) { CurrentFolder = folder; }

		public MAPIFolder CurrentFolder { get; }
		public Selection Selection { get; } = new Selection();
		/// <summary>
		/// The caption always begins with "Calendar", whatever folder is shown, while Outlook names
		/// the current folder.
		/// </summary>
		public string Caption => "Calendar - " + CurrentFolder?.Store.DisplayName;
		public Control TaskPaneArea { get; set; }

		public event ExplorerEvents_10_SelectionChangeEventHandler SelectionChange;
		public event ExplorerEvents_10_BeforeItemCopyEventHandler BeforeItemCopy;
		public event ExplorerEvents_10_BeforeItemPasteEventHandler BeforeItemPaste;
		public event ExplorerEvents_10_BeforeViewSwitchEventHandler BeforeViewSwitch;
		public event ExplorerEvents_10_BeforeFolderSwitchEventHandler BeforeFolderSwitch;
		public event ExplorerEvents_10_ViewSwitchEventHandler ViewSwitch;
		public event ExplorerEvents_10_FolderSwitchEventHandler FolderSwitch;

		/// <summary>What a click in the calendar does: the selection becomes these items.</summary>
		public void Select(params object[] items)
		{
			Selection.List.Clear();
			Selection.List.AddRange(items);
			Application.Raise(SelectionChange);
		}

		/// <summary>Ctrl+C: BeforeItemCopy may cancel; the selection goes to the clipboard.</summary>
		public void Copy()
		{
			if (!(bool)Application.Raise(BeforeItemCopy, false)[0]) _clipboard = Selection.ToArray();
		}

		/// <summary>Ctrl+V: BeforeItemPaste gets the copied selection and may cancel; copies are then saved to the folder.</summary>
		public void Paste()
		{
			if (_clipboard == null) return;
			var content = new Selection();
			content.List.AddRange(_clipboard);
			if ((bool)Application.Raise(BeforeItemPaste, content, CurrentFolder, false)[2]) return;
			foreach (OutlookItem item in content)
				if (!item.IsDeleted) item.CopyTo(CurrentFolder, false).Save();
		}
	}

	public class Inspectors : OutlookCollection<Inspector>
	{
		public event InspectorsEvents_NewInspectorEventHandler NewInspector;

		internal Inspector Open(object item)
		{
			var inspector = new Inspector(this, item);
			List.Add(inspector);
			Application.Raise(NewInspector, inspector);
			return inspector;
		}

		internal void Closed(Inspector inspector) => List.Remove(inspector);
	}

	public class Inspector : InspectorEvents_10_Event, IPaneWindow
	{
		private readonly Inspectors _owner;
		private InspectorEvents_10_CloseEventHandler _close;

		internal Inspector(Inspectors owner, object item)
		{
			_owner = owner;
			CurrentItem = item;
		}

		public object CurrentItem { get; }
		/// <summary>
		/// Says "Appointment" for every item, contacts included, where Outlook's caption names the
		/// item's kind.
		/// </summary>
		public string Caption => ((OutlookItem)CurrentItem).Subject + " - Appointment";
		public Control TaskPaneArea { get; set; }

		public event InspectorEvents_10_ActivateEventHandler Activate;
		event InspectorEvents_10_CloseEventHandler InspectorEvents_10_Event.Close { add => _close += value; remove => _close -= value; }

		/// <summary>
		/// Takes no Modal argument and shows no window; it only raises Activate.
		/// </summary>
		public void Display() => Application.Raise(Activate);

		/// <summary>The item's Close may cancel; then the item unloads and the Inspector's Close follows.</summary>
		public void Close(OlInspectorClose saveMode)
		{
			var item = (OutlookItem)CurrentItem;
			if (!item.IsDeleted)
			{
				if (saveMode == OlInspectorClose.olSave) item.Save();
				if (item.RaiseClose()) return;
			}
			_owner.Closed(this);
			Application.Raise(_close);
		}
	}

	public class Recipient
	{
		private readonly NameSpace _ns;

		internal Recipient(NameSpace ns, string name)
		{
			_ns = ns;
			Name = Address = name;
		}

		public string Name { get; private set; }
		public string Address { get; private set; }
		public bool Resolved => AddressEntry != null;
		public AddressEntry AddressEntry { get; private set; }

		/// <summary>Looks the name or address up in the mailbox's directory.</summary>
		public bool Resolve()
		{
			// Only an exact match of the whole address or name counts, ignoring case, whereas
			// Outlook also resolves partial and ambiguous names against its address lists.
			AddressEntry = _ns.Directory.FirstOrDefault(x => string.Equals(x.Address, Address, StringComparison.OrdinalIgnoreCase)
				|| string.Equals(x.Name, Name, StringComparison.OrdinalIgnoreCase));
			if (AddressEntry != null)
			{
				Name = AddressEntry.Name;
				Address = AddressEntry.Address;
			}
			return Resolved;
		}
	}

	public class AddressEntry
	{
		public string Name { get; set; }
		public string Address { get; set; }
		/// <summary>"EX" for an Exchange user, "SMTP" otherwise.</summary>
		public string Type { get; set; }
		internal string PrimarySmtpAddress { get; set; }

		public ExchangeUser GetExchangeUser() => Type == "EX" ? new ExchangeUser(Name, PrimarySmtpAddress) : null;
	}

	public class ExchangeUser
	{
		internal ExchangeUser(string name, string smtp)
		{
			Name = name;
			PrimarySmtpAddress = smtp;
		}

		public string Name { get; }
		public string PrimarySmtpAddress { get; }
	}
}
