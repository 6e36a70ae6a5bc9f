/*
 * Keeps one manager per appointment shown in an Outlook Inspector or Explorer, hooking that item's
 * write, autosave, property, delete, unload and close events and, when asked, a side task pane
 * with two Windows Forms timers. Saves from those events and timers go through UpdateAppointment,
 * which merges the pane's dirty values into an Event, marks the item and writes it back.
 * UpdateServer decides whether the item goes to the gateway as a PATCH or a DELETE, and
 * HandleServerResponse records either a sync time plus a serialized snapshot or a five-minute
 * suspension. Every instance shares the static OlevManagers list, the IsSaving flag and two locks;
 * GetOlev finds managers by global appointment ID and owner window.
 */
using Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Tools;
using RestSharp;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using WelriBexShared;
using System.Windows.Forms;
using System.Text.Json;
using Exception = System.Exception;

namespace WelriBex
// OLEV: Outlook Event, wraps AppointmentItem and InspectorWrapped, to be controlled by this.AddInBase through the main outlook event handlers.
{
    public partial class OlevManager : IDisposable
    {
        #region Class

        /// <summary>
        /// Every manager built by AddOlev is appended here, so index 0 holds the oldest;
        /// ReleaseOlev(true) removes one, and ReleaseAll() with no ID empties the list and sets it
        /// to null.
        /// </summary>
        private static volatile IList<OlevManager> OlevManagers = new List<OlevManager>();
        /// <summary>
        /// Serializes UpdateAppointment and UpdateServer across all managers; a Monitor lock is
        /// reentrant, so the same thread may enter it again.
        /// </summary>
        private static volatile object _lockSave = new object();
        /// <summary>
        /// Guards building the task pane, the property-change handling and the periodic
        /// Model.Calculate, so they never interleave on the pane.
        /// </summary>
        private static volatile object _lockAppointmentControl = new object();
        /// <summary>
        /// Event handlers and timer ticks skip saving while this is true; each save path here
        /// resets it to false in its finally block.
        /// </summary>
        public static volatile bool IsSaving = false;
        private static DateTime _delOccurrence = DateTime.MinValue.Date;

        /// <summary>
        /// Set true as the constructor's last step and false as ReleaseOlev's first, so a save tick
        /// that fires during release returns at once.
        /// </summary>
        public bool IsInitialized = false;
        /// <summary>
        /// The owner passed to the constructor is cast to both fields; an owner that is neither
        /// window type leaves both null.
        /// </summary>
        private volatile Inspector _inspector = null;
        private volatile Explorer _explorer = null;
        /// <summary>
        /// Folder searched by OverlappingAppointments; for an occurrence it is the master
        /// appointment's folder.
        /// </summary>
        private volatile MAPIFolder _calendar = null;
        private volatile AppointmentItem _at = null;
        private volatile CustomTaskPane _customTaskPane = null;
        private volatile ThisRibbonCollection _ribbons = null;
        private volatile AppointmentControl _atControl;

        private readonly DateTime _creationTime;
        /// <summary>
        /// Both timers are Windows Forms timers, so their ticks run on the UI thread; the save
        /// timer fires every AutoSaveInterval seconds and the pane timer at twice that, e.g. 5
        /// gives 5000 ms and 10000 ms.
        /// </summary>
        private System.Windows.Forms.Timer _timerSave = null;
        private System.Windows.Forms.Timer _timerAppointmentControl = null;
        /// <summary>
        /// Start of the debounce window used by TimerSave_Tick.
        /// </summary>
        private DateTime _lastSaveTime = DateTime.MinValue;

        /// <summary>
        /// Re-reads the appointment into an Event, copies any unsaved side-panel values onto it,
        /// and marks it as a WelriBex appointment through the recurrence, meeting and response
        /// checks. Holds _lockSave, so it never runs at the same time as UpdateServer. Returns
        /// false whenever it wrote the appointment or refused it, and true only if no branch set rc
        /// to false.
        /// </summary>
        public static bool UpdateAppointment(AppointmentItem at, AppointmentControl atControl)
        {
            bool rc = true;
            Event ev;

            lock (_lockSave)
            {
                try
                {
                    // These early returns still run the finally block, so IsSaving is cleared even
                    // when the item is skipped.
                    if (at.IsExcludedCalendar() || !at.CanAccessProperty())
                        return false;

                    if (at.Duration <= 0)
                        return false;

                    Utils.LogMethodName();

                    Utils.LogMethodName($"Calling new Event(at, loadX: true) in UpdateAppointment()");
                    // A fresh Event from the item is the base; pane values only overwrite it when
                    // the pane is dirty.
                    Event localEvent = new Event(at, loadX: true);
                    Utils.LogMethodName($"Call to new Event(at, loadX: true) in UpdateAppointment() succeeded");

                    // The dirty flag is cleared before the write, so a later timer tick or close
                    // handler that checks IsDirty leaves the pane alone until it is edited again.
                    if (atControl != null && atControl.Model != null && atControl.Model.IsDirty)
                    {
                        atControl.Model._isDirty = false;
                        localEvent.welribex_activated = atControl.Model.mEvent.welribex_activated;
                        localEvent.lead_time = atControl.Model.mEvent.lead_time;
                        localEvent.run_on_time = atControl.Model.mEvent.run_on_time;
                        localEvent.Substitutes = atControl.Model.mEvent.Substitutes;
                        localEvent.IsWelriBexAppointment = true;

                        // When the cleanup reports a change, the trimmed substitute list is copied
                        // back to the pane model so it does not hold removed entries.
                        if (UtilsAddIn.RemoveInvalidSubstitutes(localEvent))
                        {
                            atControl.Model.mEvent.Substitutes = localEvent.Substitutes;
                        }

                        // The item is written first, then the model takes the merged Event and the
                        // pane re-reads its properties and repaints.
                        at.UpdateEvent(localEvent);
                        atControl.Model.mEvent = localEvent;
                        atControl.UpdateProperties();
                        atControl.Refresh();
                    }

                    // AddGaid goes on the item itself for single items and masters, and on the
                    // parent master for an occurrence or exception, because an occurrence's Parent
                    // is its master appointment.
                    switch (localEvent.RecurrenceState)
                    {
                        case OlRecurrenceState.olApptNotRecurring:
                        case OlRecurrenceState.olApptMaster:
                            at.AddGaid();
                            break;
                        case OlRecurrenceState.olApptOccurrence:
                        case OlRecurrenceState.olApptException:
                            ((AppointmentItem)at.Parent).AddGaid();          // for recurring occurrences modifications
                            break;
                    }

                    // A recurring item that is not a meeting is marked as WelriBex whether or not
                    // we are the organizer. The organizer case is only logged.
                    if (at.IsRecurring && localEvent.MeetingStatus == OlMeetingStatus.olNonMeeting)
                    {
                        if (localEvent.organizer == false)
                            Log.Warning("Recurring appointment but not a meeting request, we are NOT the organizer: " + at.Subject);

                        // Marking and writing a recurring non-meeting item makes the method report
                        // false.
                        localEvent.IsWelriBexAppointment = true;
                        at.UpdateEvent(localEvent);
                        rc = false;
                    }

                    switch (localEvent.MeetingStatus)
                    {
                        case OlMeetingStatus.olNonMeeting:
                            break;
                        case OlMeetingStatus.olMeeting:
                            break;
                        case OlMeetingStatus.olMeetingReceived:
                            break;
                        case OlMeetingStatus.olMeetingCanceled:
                            break;
                        case OlMeetingStatus.olMeetingReceivedAndCanceled:
                            break;
                    }

                    // Any meeting, whatever its response, ends with rc false; Accepted sets the
                    // WelriBex flag on localEvent, and Declined switches welribex_activated off
                    // and writes it to the item.
                    if (localEvent.MeetingStatus != OlMeetingStatus.olNonMeeting)
                    {
                        switch (localEvent.ResponseStatus)
                        {
                            case OlResponseStatus.olResponseOrganized:
                                break;
                            case OlResponseStatus.olResponseNotResponded:
                                break;
                            case OlResponseStatus.olResponseAccepted:
                                localEvent.IsWelriBexAppointment = true;
                                switch (localEvent.RecurrenceState)
                                {
                                    case OlRecurrenceState.olApptOccurrence:
                                    case OlRecurrenceState.olApptException:
                                        // For an accepted occurrence or exception, the master is
                                        // flagged so its occurrences count as locked.
                                        if (at.Parent != null && at.Parent is AppointmentItem parent)
                                        {
                                            if (parent.RecurrenceState == OlRecurrenceState.olApptMaster)
                                            {
                                                parent.UpdateUserProperty(TBUserProperties.TBIsOccurrenceLocked, true);
                                            }
                                            // The parent reference came from a COM call and is
                                            // released here to drop the runtime callable wrapper.
                                            parent.ReleaseComObject();
                                        }
                                        break;
                                }
                                break;
                            case OlResponseStatus.olResponseTentative:
                                break;
                            case OlResponseStatus.olResponseDeclined:
                                localEvent.welribex_activated = false;
                                at.UpdateEvent(localEvent);
                                break;
                            case OlResponseStatus.olResponseNone:
                                break;
                            default:
                                break;
                        }
                        rc = false;
                    }
                    // A one-off appointment that is not a meeting, e.g. a personal reminder, is
                    // always marked as WelriBex, written and reported as false.
                    if (!at.IsRecurring && at.MeetingStatus == OlMeetingStatus.olNonMeeting)
                    {
                        localEvent.IsWelriBexAppointment = true;
                        at.UpdateEvent(localEvent);
                        rc = false;
                    }

                    // A second cleanup catches substitutes that became invalid after the marking
                    // writes above; the pane copy is kept in step.
                    if (UtilsAddIn.RemoveInvalidSubstitutes(localEvent))
                    {
                        at.UpdateEvent(localEvent);
                        if (atControl != null && atControl.Model != null)
                        {
                            atControl.Model.mEvent.Substitutes = localEvent.Substitutes;
                        }
                    }

                    // The pane always ends with the final Event, whether or not it was dirty.
                    if (atControl != null && atControl.Model != null)
                    {
                        atControl.Model.mEvent = localEvent;
                        atControl.UpdateProperties();
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "System.Exception UpdateAppointment StackTrace " + ex.StackTrace);
                }
                finally
                {
                    // Runs for early returns and exceptions alike, so no path leaves IsSaving set.
                    IsSaving = false;
                }
            }

            ev = at.GetEvent();

            return rc;
        }

        /// <summary>
        /// Sends the appointment to the server only when all of these hold: not an occurrence or
        /// exception, no active suspension, modified after the last sync, marked as WelriBex, and
        /// its serialized form differs from LastEvent. A declined or cancelled item sends a DELETE
        /// and returns true.
        /// </summary>
        public static bool UpdateServer(AppointmentItem at)
        {
            lock (_lockSave)
            {
                try
                {
                    Utils.LogMethodName($"- IsSaving: {IsSaving}");

                    if (at.IsExcludedCalendar() || !at.CanAccessProperty())
                        return false;

                    if (at.Duration <= 0)
                        return false;

                    string subject = at.Subject;

                    Event ev = new Event(at, loadX: true);

                    // A recurrence pattern that cannot be read stops the sync; the next call tries
                    // again.
                    if (!ev.LoadRecurrencePattern(at))
                    {
                        Log.Debug("Sync: RecurrencePattern could not be loaded for " + subject + ", caching issue!");
                        return false;
                    }

                    UtilsAddIn.RemoveInvalidSubstitutes(ev);

                    // Occurrences and exceptions are never sent on their own, only single items
                    // and masters.
                    switch (at.RecurrenceState)
                    {
                        case OlRecurrenceState.olApptOccurrence:
                        case OlRecurrenceState.olApptException:
                            return false;
                    }

                    switch (ev.ResponseStatus)  // use instance property
                    {
                        case OlResponseStatus.olResponseTentative:
                        case OlResponseStatus.olResponseNotResponded:
                            if (ev.recurrence_pattern.Exceptions.Any(x => x.EventX?.ResponseStatus == OlResponseStatus.olResponseTentative
                            || x.EventX?.ResponseStatus == OlResponseStatus.olResponseDeclined
                            ))
                            {
                            }
                            break;
                        case OlResponseStatus.olResponseNone:
                        case OlResponseStatus.olResponseAccepted:
                        case OlResponseStatus.olResponseDeclined:
                            break;
                    }


                    // SyncSuspendedTime is set five minutes ahead by HandleServerResponse after a
                    // failed reply, so the item is skipped until then.
                    if (ev.SyncSuspendedTime > DateTime.Now)
                    {
                        Log.Debug($"Sync: Suspended {subject} until {ev.SyncSuspendedTime}, last sync {ev.SyncTime.ToPretty()}, mod {at.LastModificationTime.ToPretty()}");
                        return false;
                    }

                    // HandleServerResponse stores SyncTime as now plus GracePeriodForSave; e.g.
                    // with 10 and a sync at 12:00:00, SyncTime is 12:00:10, so the write that
                    // stores it and any edit up to that time count as already synced.
                    if (ev.SyncTime >= at.LastModificationTime)
                    {
                        Log.Debug("Sync: Server was already updated, " + subject + ", last sync " + ev.SyncTime.ToPretty() + ", mod " + at.LastModificationTime.ToPretty());
                        return false;
                    }

                    if (ev.IsWelriBexAppointment != true)
                    {
                        Log.Debug("Sync: Event is not yet marked as a WelriBex appointment " + subject);
                        return false;
                    }

                    // A declined or cancelled item is removed on the server and reports true
                    // without checking the gateway reply.
                    if (at.ResponseStatus == OlResponseStatus.olResponseDeclined || at.MeetingStatus == OlMeetingStatus.olMeetingCanceled)
                    {
                        Gateway.Instance.Event(ev, Method.DELETE);
                        return true;
                    }
                    // Use one instance default JSON serializer options
                    var serOptions = Utils.JsonSerializerOptions;
                    // The shared options instance is changed in place, so WriteIndented stays
                    // false for every later user of Utils.JsonSerializerOptions.
                    serOptions.WriteIndented = false;
                    string oldWrittenValue = ev.LastEvent;
                    // HandleServerResponse serialized the snapshot with LastEvent null, so
                    // clearing it here makes the two strings comparable.
                    ev.LastEvent = null; // Do not check last even property
                    string newWrittenValue = JsonSerializer.Serialize(ev, serOptions);
                    // Equal snapshots mean nothing the server sees has changed since the last good
                    // sync, so no request is sent.
                    if (oldWrittenValue == newWrittenValue)
                    {
                        Log.Debug("Sync: Events are equal " + subject + ", last sync " + ev.SyncTime.ToPretty() + ", mod " + at.LastModificationTime.ToPretty());
                        return false;
                    }
                    Log.Verbose("Sync: Events differ old: " + oldWrittenValue);
                    Log.Verbose("Sync: Events differ new: " + newWrittenValue);

                    // Send updated object with fresh LastEvent values
                    ev = new Event(at, loadX: true);
                    // Same substitute cleanup as above, because the rebuilt Event reloads the list
                    // from the item.
                    UtilsAddIn.RemoveInvalidSubstitutes(ev);
                    // The PATCH reply decides the return value: true only for a 2xx code.
                    var xDto = Gateway.Instance.Event(ev, Method.PATCH);
                    return HandleServerResponse(xDto, at);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "System.Exception UpdateServer StackTrace " + ex.StackTrace);
                }
                finally
                {
                    IsSaving = false;
                }

                // Reached only after an exception in the try block.
                return false;
            }
        }

        /// <summary>
        /// Turns the gateway reply into item state: a 2xx code stores a new SyncTime, clears any
        /// suspension and stores a fresh snapshot, while any other code may deactivate the item or
        /// clear its substitutes and always suspends syncing for five minutes; only a 2xx code
        /// returns true.
        /// </summary>
        private static bool HandleServerResponse(EventResponseDto rxDto, AppointmentItem at)
        {
            Utils.LogMethodName();
            try
            {
                Event ev = new Event(at, loadX: true);
                // Any code from 200 to 299, inclusive at both ends, counts as success.
                if (rxDto.code >= 200 && rxDto.code <= 299)
                {
                    Log.Debug("Sync: Successfully synced, " + at.Subject + ", last sync " + ev.SyncTime.ToPretty() + ", mod " + at.LastModificationTime.ToPretty());

                    // SyncTime lies in the future by the grace period, so UpdateServer's SyncTime
                    // >= LastModificationTime check skips the write made just below.
                    ev.SyncTime = DateTime.Now.AddSeconds(AppSettingsClass.GracePeriodForSave);
                    ev.SyncSuspendedTime = DateTime.MinValue;

                    // Use one instance default, not pretty print JSON serializer options
                    var serOptions = Utils.JsonSerializerOptions;
                    serOptions.WriteIndented = false;
                    // Clearing LastEvent first keeps the snapshot from nesting the previous one
                    // inside itself.
                    ev.LastEvent = null;
                    ev.LastEvent = JsonSerializer.Serialize(ev, serOptions);

                    at.UpdateEvent(ev);

                    Log.Debug("Sync: Successfully synced, " + at.Subject + ",  new sync " + ev.SyncTime.ToPretty() + ", mod " + at.LastModificationTime.ToPretty());

                    return true;
                }
                else
                { // Error
                    // A 400 about a substitute is only logged; it still falls through to the
                    // suspension below.
                    if ((rxDto.code == 400) && (rxDto.message == "HTTP_BAD_REQUEST") && (rxDto.details.Contains("Substitute ")))
                    {
                        Log.Debug(at.Subject + " - " + rxDto.details);
                    }
                    else if ((rxDto.code == 409) && (rxDto.message == "HTTP_CONFLICT"))
                    {
                        string msg = Properties.Strings.OverlappingMessage ?? "";
                        if (AppSettingsClass.IsDebug) msg += " " + Environment.NewLine + rxDto;

                        // The conflict deactivates the item and, if a pane for it exists under any
                        // owner, the pane's model too.
                        ev.welribex_activated = false;
                        var olev = GetOlev(at, null);
                        // Model reads through _atControl, so a non-null Model means _atControl is
                        // set for UpdateProperties.
                        if (olev?.Model != null)
                        {
                            olev.Model.mEvent.welribex_activated = false;
                            olev._atControl.UpdateProperties("IsActiveForThis");
                        }
                        Log.Debug("Overlapping appointment detected by server! Appointment saved to Outlook but TBIsActiveForThis was set to false: " + at.Subject);
                        MessageBox.Show(msg, Properties.Strings.MessageBoxCaption);
                    }
                    else if ((rxDto.code == 422) && (rxDto.message == "HTTP_VALIDATION_EXCEPTION"))
                    {
                        // On a 422 whose reasons mention a substitute, answering Yes clears the
                        // list; the change reaches the item in the UpdateEvent after this chain.
                        if (rxDto.reasons.ToString().Contains("substitute"))
                        {
                            string msg = Properties.Strings.ValidationMessage ?? "";
                            if (AppSettingsClass.IsDebug) msg += Environment.NewLine + rxDto;

                            DialogResult result = MessageBox.Show(msg, Properties.Strings.MessageBoxCaption, MessageBoxButtons.YesNo);
                            if (result == DialogResult.Yes) //<== yes
                            {
                                ev.Substitutes.Clear();
                            }
                            Log.Debug("Server returned HTTP_VALIDATION_EXCEPTION for appointment " + at.Subject);
                        }
                    }
                    else if ((rxDto.code == -2) && (rxDto.details == "Gateway not activated"))
                    {
                        Log.Debug("ContinueWithEvent(): Gateway not activated");
                    }
                    // Every non-2xx reply suspends syncing; e.g. a failure at 14:00 makes
                    // UpdateServer skip the item until 14:05.
                    ev.SyncSuspendedTime = DateTime.Now.AddMinutes(5);
                    at.UpdateEvent(ev);
                    Log.Debug($"Sync: Failed {at.Subject}, suspending sync until {ev.SyncSuspendedTime}, last sync {ev.SyncTime}, mod {at.LastModificationTime.ToPretty()}");
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "System.Exception Item_Write ContinueWith()");
            }
            finally
            {
                // Clears IsSaving whether the reply succeeded, failed or threw.
                IsSaving = false;
            }
            return false;
        }

        /// <summary>
        /// Fills an Event from the add-in settings and marks it as WelriBex, with an empty
        /// substitute list.
        /// </summary>
        internal static void SetDefaultValues(Event ev)
        {
            ev.welribex_activated = AppSettingsClass.IsActiveForAll;
            ev.lead_time = AppSettingsClass.LeadTimeDefault;
            ev.run_on_time = AppSettingsClass.RunonTimeDefault;
            ev.Substitutes = new List<SubstituteTime>();
            ev.IsWelriBexAppointment = true;
        }

        /// <summary>
        /// Shows a message and switches this item off when it is active and overlaps another
        /// active, non-recurring appointment in the same folder; returns whether an overlap was
        /// found.
        /// </summary>
        private bool OverlappingAppointments()
        {
            bool rc = false;
            bool welriBexActivated = _at.GetEvent()?.welribex_activated ?? false;
            if (!welriBexActivated) return false;

            DateTime yesterday = DateTime.Now.AddDays(-1);
            // Restrict keeps non-recurring items that end after this moment yesterday; the date
            // uses the current culture's short date and time pattern.
            string filter = "[End] > '" + yesterday.ToString("g") + "' AND [IsRecurring] = false";
            var res = _calendar.Items.Restrict(filter);

            foreach (AppointmentItem at in res)
            {
                // The item itself is skipped by its global ID; each enumerated item is released as
                // a COM object on every path.
                if (_at.GlobalAppointmentID == at.GlobalAppointmentID) { at.ReleaseComObject(); continue; }

                bool isWelriBexAppointment = at.GetEvent()?.welribex_activated ?? false;
                if (!isWelriBexAppointment) { at.ReleaseComObject(); continue; }

                // Intervals are treated as half-open: 9:00–10:00 and 10:00–11:00 give 9<11 true
                // and 10<10 false, so touching appointments do not overlap.
                rc = (_at.Start < at.End) && (at.Start < _at.End);
                at.ReleaseComObject();
                if (rc) break;
            }
            // The restricted Items collection is a COM object and is released once the loop ends.
            Marshal.ReleaseComObject(res);

            if (rc)
            {
                MessageBox.Show(Properties.Strings.OverlappingMessage, Properties.Strings.MessageBoxCaption, MessageBoxButtons.OK);
                _at.UpdateUserProperty(TBUserProperties.TBIsActiveForThis, false);
                Log.Debug("Overlapping appointment detected! Appointment saved to Outlook but TBIsActiveForThis was set to false, not sending to WelriBexServer: " + _at.Subject);
            }
            return rc;
        }
        #endregion Class



        #region Member variables

        private string _gaid = "";
        public AppointmentControlModel Model { get => _atControl?.Model; }
        public static Object Count { get => OlevManagers.Count; }
        public bool IsCustomTaskPaneVisible { get => _customTaskPane?.Visible ?? false; }

        /// <summary>
        /// Cached after the first readable access; the empty string means not read yet, and it
        /// stays empty while the item cannot be accessed.
        /// </summary>
        internal string GAID
        {
            get
            {
                if (_gaid == "" && _at != null && _at.CanAccessProperty())
                    _gaid = _at.GlobalAppointmentID;

                return _gaid;
            }
        }

        #endregion Member variables



        #region AppointmentControl action methods

        /// <summary>
        /// Creates and registers a manager for an item shown in owner; a null or excluded-calendar
        /// item gets none.
        /// </summary>
        internal static void AddOlev(object owner, AppointmentItem at, bool createAppointmentControl = true)
        {
            // Above 200 managers the oldest are released first; see ReleaseAllOld for how many go.
            if (OlevManagers.Count > 200)
            {
                Log.Debug($"OlevManagers.Count {OlevManagers.Count} > {200} -> releasing all");
                ReleaseAllOld();
            }

            at = Utils.GetAppointmentItem(at);
            if (at == null || at.IsExcludedCalendar())
                return;

            OlevManager olev = new OlevManager(owner, at, createAppointmentControl);
            OlevManagers.Add(olev);
        }

        /// <summary>
        /// Binds an appointment to the Inspector or Explorer it is shown in: its item and window events,
        /// and, with createAppointmentControl, the task pane with its save and refresh timers. An
        /// Explorer shows the pane of its selected appointment only, so its other managers are released.
        /// </summary>
        private OlevManager(object owner, AppointmentItem at, bool createAppointmentControl)
        {
            Utils.LogMethodName($" - {Utils.ToString(at)}");
            _creationTime = DateTime.Now;
            _at = at;
            _inspector = owner as Inspector;
            _explorer = owner as Explorer;
            // A single item's Parent is its folder; an occurrence's Parent is its master, whose
            // Parent is the folder.
            _calendar = (at.Parent as MAPIFolder) ?? ((at.Parent as AppointmentItem)?.Parent as MAPIFolder);
            if (_inspector != null) _ribbons = Globals.Ribbons[_inspector];
            if (_explorer != null)
            {
                _ribbons = Globals.Ribbons[_explorer];
                // ToList takes a copy because ReleaseOlev(true) removes entries from OlevManagers,
                // which would break enumerating the live list; this manager is not in the list
                // yet.
                foreach (var other in OlevManagers.Where(x => x._explorer == _explorer).ToList())
                    other.ReleaseOlev(true);
            }

            // The events interface is used because AppointmentItem has both a Close method and a
            // Close event, and the cast reaches the event.
            var events = (ItemEvents_10_Event)_at;
            events.Write += Item_Write;
            events.AfterWrite += Item_AfterWrite;
            events.BeforeAutoSave += Item_BeforeAutoSave;
            events.PropertyChange += Item_PropertyChange;
            events.BeforeDelete += Item_BeforeDelete;
            events.Unload += Item_Unload;
            events.Close += Item_Close;
            if (_inspector != null)
            {
                ((InspectorEvents_10_Event)_inspector).Activate += Inspector_Activate;
                ((InspectorEvents_10_Event)_inspector).Close += Inspector_Close;
            }

            if (createAppointmentControl)
            {
                lock (_lockAppointmentControl)
                {
                    _atControl = new AppointmentControl(new AppointmentControlModel(Substitutes.Instance, _at));
                    // The pane is attached to the owner window, so it appears only in that
                    // Inspector or Explorer.
                    _customTaskPane = Globals.ThisAddIn.CustomTaskPanes.Add(_atControl, "WelriBex", owner);
                    _customTaskPane.Width = AppSettingsClass.AppointmentControlWidth;
                    _customTaskPane.Control.SizeChanged += Control_SizeChanged;
                    ChangeVisibility(true);
                }

                _timerSave = new System.Windows.Forms.Timer { Interval = AppSettingsClass.AutoSaveInterval * 1000 };
                _timerSave.Tick += TimerSave_Tick;
                _timerSave.Enabled = true;
                _timerAppointmentControl = new System.Windows.Forms.Timer { Interval = AppSettingsClass.AutoSaveInterval * 2000 };
                _timerAppointmentControl.Tick += TimerAppointmentControl_Tick;
                _timerAppointmentControl.Enabled = true;
            }

            IsInitialized = true;
        }

        /// <summary>
        /// Saves a dirty pane, then unwires everything the constructor wired and removes the task pane;
        /// with removeFromList the manager also leaves OlevManagers.
        /// </summary>
        internal void ReleaseOlev(bool removeFromList = true)
        {
            Utils.LogMethodName($" - {this}");
            IsInitialized = false;
            try
            {
                // A pending pane edit is written before the handlers go, unless a save is already
                // running.
                if (Model != null && Model.IsDirty && !IsSaving && _at.CanAccessProperty())
                    UpdateAppointment(_at, _atControl);

                if (_timerSave != null)
                {
                    _timerSave.Tick -= TimerSave_Tick;
                    _timerSave.Dispose();
                    _timerSave = null;
                }
                if (_timerAppointmentControl != null)
                {
                    _timerAppointmentControl.Tick -= TimerAppointmentControl_Tick;
                    _timerAppointmentControl.Dispose();
                    _timerAppointmentControl = null;
                }

                // Each handler added in the constructor is removed here; any left attached would
                // keep firing into a released manager.
                var events = (ItemEvents_10_Event)_at;
                events.Write -= Item_Write;
                events.AfterWrite -= Item_AfterWrite;
                events.BeforeAutoSave -= Item_BeforeAutoSave;
                events.PropertyChange -= Item_PropertyChange;
                events.BeforeDelete -= Item_BeforeDelete;
                events.Unload -= Item_Unload;
                events.Close -= Item_Close;
                if (_inspector != null)
                {
                    ((InspectorEvents_10_Event)_inspector).Activate -= Inspector_Activate;
                    ((InspectorEvents_10_Event)_inspector).Close -= Inspector_Close;
                }

                if (_customTaskPane != null)
                {
                    _customTaskPane.Control.SizeChanged -= Control_SizeChanged;
                    Globals.ThisAddIn.CustomTaskPanes.Remove(_customTaskPane);
                    _customTaskPane = null;
                }
                if (_atControl != null)
                {
                    DisposeAppointmentControl();
                    _atControl = null;
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "ReleaseOlev");
            }
            finally
            {
                // Removal happens in finally, so a failing step above still takes the manager out
                // of the list.
                if (removeFromList) OlevManagers?.Remove(this);
            }
        }

        /// <summary>
        /// The cancel flag is never set, so Outlook's write always goes ahead; this only merges
        /// pane values into it.
        /// </summary>
        private void Item_Write(ref bool cancel)
        {
            Thread.CurrentThread.SetApartmentState(ApartmentState.STA); // Make sure .ShowDialog() is called from the same thread, otherwise it will crash or hang.

            if (AppointmentItemExtensions.IsUserPropertyUpdating) return;   // Do not save if we are updating userproperty
            if (IsSaving) return;

            Utils.LogMethodName($"- {_at.Subject}, IsSaving {IsSaving}");

            UpdateAppointment(_at, _atControl);
        }

        // METHOD Sync wrapper which updates the appointment. Needed for timed autoSave. 
        private void TimerSave_Tick(object sender, EventArgs e)
        {
            try
            {   // Do not process event if Orevs are not initialized
                if (IsInitialized is false) return;
                // The timer is off while the tick works and is turned back on in the finally
                // block, so ticks do not stack up.
                if (_timerSave is not null) _timerSave.Enabled = false;

                // Debounce: with DebounceInterval 3 and a last save at 10:00:00, the next save may
                // start after 10:00:03.
                if ((_atControl.Model != null) && (_atControl.Model.IsDirty) && (_lastSaveTime.AddSeconds(AppSettingsClass.DebounceInterval) < DateTime.Now))
                {
                    Utils.LogMethodName($" - Triggered by: {sender?.GetType()} - writing");
                    // The timestamp moves before the guards below, so a skipped save still starts
                    // a new debounce window.
                    _lastSaveTime = DateTime.Now;

                    if (AppointmentItemExtensions.IsUserPropertyUpdating) return;   // Do not save if we are updating userproperty
                    if (IsSaving) return;

                    UpdateAppointment(_at, _atControl);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "TimerSave_Tick");
            }
            finally
            {
                try
                {
                    if (_timerSave is not null)
                    {
                        // Reinstate timer, in case of restart
                        _timerSave.Interval = AppSettingsClass.AutoSaveInterval * 1000;
                        _timerSave.Enabled = true;
                    }
                }
                catch { }
            }
        }

        private void Item_AfterWrite()
        {
        }

        /// <summary>
        /// Only Explorer-hosted managers save on autosave; Inspector windows save through their
        /// Write and Close events.
        /// </summary>
        private void Item_BeforeAutoSave(ref bool cancel)
        {
            Utils.LogMethodName();

            if (_inspector == null && _explorer != null)
            {
                if (AppointmentItemExtensions.IsUserPropertyUpdating) return;
                if (IsSaving)
                    return;

                UpdateAppointment(_at, _atControl);
            }
        }

        private void Item_PropertyChange(string name)
        {
            // Only Start, End, Subject and AllDayEvent reach the pane; other property changes are
            // ignored.
            if (name != "Start" && name != "End" && name != "Subject" && name != "AllDayEvent")
                return;

            lock (_lockAppointmentControl)
            {
                Utils.LogMethodName($" - {name}");

                // Only a Start change enters this block; the item's substitute list is emptied and
                // written back.
                if (name == "Start" && name != "End" && name != "AllDayEvent")
                {
                    Utils.PrintEventComparison(_at);
                    Event localEvent = new Event(_at, loadX: true);
                    localEvent.Substitutes = new List<SubstituteTime>();
                    _at.UpdateEvent(localEvent);
                }

                // startTimer is passed so the pane can react to the change.
                if (IsInitialized && _atControl != null && Model is not null)
                    _atControl.UpdateProperties(name, startTimer: true);
            }
        }

        /// <summary>
        /// Cancel is never set, so Outlook deletes the item; the server delete is sent first.
        /// </summary>
        private void Item_BeforeDelete(object item, ref bool Cancel)
        {
            Utils.LogMethodName();
            DeleteAppointment(item);
        }

        /// <summary>
        /// Unloading the item ends its manager and removes it from the list.
        /// </summary>
        private void Item_Unload()
        {
            Utils.LogMethodName();
            ReleaseOlev(true);

        }

        /// <summary>
        /// Closing only saves a dirty pane; the manager itself is released by Unload or the
        /// Inspector's Close.
        /// </summary>
        private void Item_Close(ref bool Cancel)
        {
            Utils.LogMethodName();
            if (Model != null && Model.IsDirty)
            {
                if (AppointmentItemExtensions.IsUserPropertyUpdating) return;   // Do not save if we are updating userproperty
                if (IsSaving) return;

                UpdateAppointment(_at, _atControl);
            }
        }

        private void Inspector_Activate()
        {
            RibbonWelriBex.Instance?.UpdateRibbon_IsActiveChanged(false);
        }

        private void Inspector_Close()
        {
            Utils.LogMethodName();
            ReleaseOlev(true);
        }

        /// <summary>
        /// Persists the new width so the next task pane opens at the same size.
        /// </summary>
        private void Control_SizeChanged(object sender, EventArgs e)
        {
            AppSettingsClass.AppointmentControlWidth = _customTaskPane.Width;
        }

        private void TimerAppointmentControl_Tick(object sender, EventArgs e)
        {
            try
            {
                // This early return skips the disabling below, but the finally block still
                // re-enables the timer.
                if (_atControl?.Model == null || !_at.CanAccessProperty()) return;
                if (_timerAppointmentControl != null)
                    _timerAppointmentControl.Enabled = false;

                lock (_lockAppointmentControl)
                {
                    Utils.LogMethodName($" - Triggered by: {sender?.GetType()} - writing");

                    // Calculate reports whether anything changed; the pane is refreshed only then.
                    var changed = Model.Calculate();

                    if (changed) _atControl.UpdateProperties();
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "TimerSave_Tick");
            }
            finally
            {
                // Reinstate timer, in case of restart
                try
                {
                    if (_timerAppointmentControl != null)
                    {
                        _timerAppointmentControl.Interval = AppSettingsClass.AutoSaveInterval * 2000;
                        _timerAppointmentControl.Enabled = true;
                    }
                }
                catch { }
            }
        }

        #endregion AppointmentControl action methods


        #region Static methods for management

        static OlevManager()
        {
        }

        /// <summary>
        /// Finds the manager for an item, preferring one with a task pane, then one hosted in an
        /// Explorer; a null owner accepts any window, otherwise the Inspector or Explorer must
        /// match.
        /// </summary>
        internal static OlevManager GetOlev(AppointmentItem at, object owner)
        {
            try
            {
                if (OlevManagers.Count == 0) return default;
                if (at == null) return default;
                if (!at.CanAccessProperty()) return default;

                // OrderBy on a bool puts false first, so managers with a pane sort ahead of those
                // without, then Explorer-hosted ahead of Inspector-hosted.
                var orderedOlevManagers = OlevManagers.OrderBy(x => x._customTaskPane == null).ThenBy(x => x._explorer == null);
                foreach (var x in orderedOlevManagers)
                {
                    if (x.GAID == at.GlobalAppointmentID)
                    {
                        if (owner == null) return x;
                        if (x._inspector == owner) return x;
                        if (x._explorer == owner) return x;
                    }
                }
            }
            catch { }
            return default;
        }

        [Obsolete]
        internal static OlevManager GetVisibleOlev(Explorer explorer)
        {
            if (OlevManagers.Count == 0) return default;
            var at = OlevManagers.FirstOrDefault(x => x._explorer == explorer && x._customTaskPane != null && x._customTaskPane.Visible);
            return at;
        }

        /// <summary>
        /// With an Explorer the pane follows the setting; with an Inspector, true shows it only if
        /// the setting allows, false hides it, and null flips the current state.
        /// </summary>
        internal void ChangeVisibility(bool? visible = default)
        {
            if (_customTaskPane == null) return;

            // Explorer will show the window based on Registry settings
            if (_explorer != null)
                _customTaskPane.Visible = AppSettingsClass.IsAppointmentControlVisible;
            else if (visible.HasValue)
                _customTaskPane.Visible = visible.Value && AppSettingsClass.IsAppointmentControlVisible;
            else
                _customTaskPane.Visible = !_customTaskPane.Visible;
        }

        public override string ToString()
        {
            try
            {
                // " + " marks a manager whose pane has a control and " - " one without; unreadable
                // properties give a fixed text.
                return _at.Subject + (_customTaskPane?.Control == null ? " - " : " + ") + _at.Start.ToString("yyyy-MM-dd HH:mm");
            }
            catch { return "Cannot read properties"; }
        }

        public static string ToStringAll()
        {
            return string.Join("\n", OlevManagers.Select(x => x.ToString()));
        }

        /// <summary>
        /// Sends a server DELETE for an item marked as WelriBex, but not for occurrences or
        /// exceptions, which are never synced on their own.
        /// </summary>
        public static void DeleteAppointment(object item)
        {
            Utils.LogMethodName();

            try
            {
                AppointmentItem at = Utils.GetAppointmentItem(item);

                if (at == null) return;
                if (!at.CanAccessProperty()) return;
                if (at.IsExcludedCalendar()) return;

                if (at.GetEvent()?.IsWelriBexAppointment != true) return;
                switch (at.RecurrenceState)
                {
                    case OlRecurrenceState.olApptOccurrence:
                    case OlRecurrenceState.olApptException:
                        return;
                }

                // The server ID comes from the Outlook global ID; an empty result means no
                // request.
                string recID = at.GlobalAppointmentID.GuidFromOutlookID();
                if (recID.IsNullOrEmpty()) return;

                // Only the ID is set, which is all the DELETE carries from this Event.
                Event ev = new() { Id = recID };
                Gateway.Instance.Event(ev, Method.DELETE);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "System.Exception Item_BeforeDelete");
            }
            finally
            {
            }
        }

        /// <summary>
        /// Releases the manager GetOlev finds for this item and owner, and nothing if none matches.
        /// </summary>
        public static void ReleaseOlev(AppointmentItem at, object owner)
        {
            OlevManager olev = GetOlev(at, owner);
            if (olev != null)
                olev.ReleaseOlev(true);
        }

        /// <summary>
        /// With no ID every manager is released and the list is cleared and set to null; with an ID
        /// only matching managers are released and they stay in the list.
        /// </summary>
        public static void ReleaseAll(string gaid = null)
        {
            if (OlevManagers == null) return;
            for (int i = 0; i < OlevManagers.Count; i++)
            {
                var olev = OlevManagers[i];
                if (gaid == null || olev.GAID == gaid)
                    olev.ReleaseOlev(false);
            }
            for (int i = 0; i < OlevManagers.Count; i++)
            {
                var olev = OlevManagers[i];
                if (gaid == null || olev.GAID == gaid)
                    olev.ReleaseOlev(false);
            }
            if (gaid == null)
            {
                OlevManagers.Clear();
                OlevManagers = null;
            }
        }

        /// <summary>
        /// Releases the oldest managers from index 0; e.g. 201 managers give countAll 180 after
        /// truncation, and the pre-decrement loop runs 179 times, leaving 22.
        /// </summary>
        internal static void ReleaseAllOld()
        {
            int countAll = (int)(OlevManagers.Count * 0.9);
            while (--countAll > 0)
            {
                try
                {
                    // ReleaseOlev(true) removes index 0 in its finally block, so the next oldest
                    // moves to index 0.
                    OlevManagers[0]?.ReleaseOlev(true);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "System.Exception ReleaseAllOld");
                }
            }
        }
        #endregion Static methods for management


        #region IDisposable

        private bool _disposedValue;

        /// <summary>
        /// ReleaseOlev runs whether or not disposing is true; _disposedValue makes a second call do
        /// nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    // Dispose managed state (managed objects).
                }
                ReleaseOlev(true);
                _disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Called from ReleaseOlev only after checking that _atControl is not null.
        /// </summary>
        private void DisposeAppointmentControl() => _atControl.Dispose();

        #endregion IDisposable
    }
}
