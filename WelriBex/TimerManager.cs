/*
 * Runs the add-in's periodic background work on System.Timers timers: a heartbeat to the gateway,
 * pulling server settings, retrying queued requests, syncing appointment state in both directions
 * between Outlook calendars and the service, uploading contacts in batches, and deleting old log
 * and queue files. SetupTimers must run first to create the timers, and Dispose stops them on
 * shutdown. Each Elapsed handler disables its own timer, does its work and re-enables it in a
 * finally block, so the next tick is timed from the end of the run. All handlers but the cleanup
 * one reread their interval from AppSettingsClass at that point. The appointment, retry and
 * contact handlers skip their work while Gateway.IsHealthy is false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;
using Microsoft.Office.Interop.Outlook;
using Serilog;
using WelriBexShared;
using Exception = System.Exception;
using Timer = System.Timers.Timer;

namespace WelriBex
{
    public static class TimerManager
    {
        /// <summary>
        /// The fields are volatile because SetupTimers and Dispose write them on the calling
        /// thread, while each Elapsed handler reads its own field on a thread-pool thread, since no
        /// SynchronizingObject is set.
        /// </summary>
        private static volatile Timer _timerHeartbeat;
        private static volatile Timer _timerRefreshSettings;
        private static volatile Timer _timerRefreshAppointmentsFromServer;
        private static volatile Timer _timerRefreshAllAppointments;
        private static volatile Timer _timerRetryQueuedRequests;
        private static volatile Timer _timerCleanUp;
        private static volatile Timer _timerContactSync;
        /// <summary>
        /// Creates and starts the timers at once. AppSettingsClass intervals are in seconds and are
        /// multiplied by 1000 because System.Timers.Timer takes milliseconds, so a
        /// HeartbeatInterval of 30 gives 30000 ms. Each timer's first tick comes one full interval
        /// after this call, not immediately.
        /// </summary>
        internal static void SetupTimers()
        {
            WelriBexShared.Utils.LogMethodName();


            _timerHeartbeat = new Timer(WelriBexShared.AppSettingsClass.HeartbeatInterval * 1000); //ms
            _timerHeartbeat.Elapsed += TimerHeartbeat_Elapsed;
            // AutoReset stays true, but every handler turns Enabled off on entry and back on in
            // finally, which restarts the countdown. With a 60 s interval and a 20 s run, the next
            // run starts about 80 s after the previous one began.
            _timerHeartbeat.AutoReset = true;
            _timerHeartbeat.Enabled = true;

            _timerRefreshSettings = new Timer(WelriBexShared.AppSettingsClass.RefreshSettingsInterval * 1000); //ms
            _timerRefreshSettings.Elapsed += TimerRefreshSettings_Elapsed;
            _timerRefreshSettings.AutoReset = true;
            _timerRefreshSettings.Enabled = true;

            _timerRetryQueuedRequests = new Timer(WelriBexShared.AppSettingsClass.RetryQueuedRequestsInterval * 1000); //ms
            _timerRetryQueuedRequests.Elapsed += TimerRetryQueuedRequests_Elapsed;
            _timerRetryQueuedRequests.AutoReset = true;
            _timerRetryQueuedRequests.Enabled = true;

            _timerRefreshAppointmentsFromServer =
                new Timer(WelriBexShared.AppSettingsClass.RefreshAppointmentsFromServerInterval * 1000); //ms
            _timerRefreshAppointmentsFromServer.Elapsed += TimerRefreshAppointmentsFromServer_Elapsed;
            _timerRefreshAppointmentsFromServer.AutoReset = true;
            _timerRefreshAppointmentsFromServer.Enabled = true;

            _timerRefreshAllAppointments = //Serverseitige Änderungen starten Teile Logik, welche im Client ausgeführt werden, am Besten den Intervall Gleich wie den Server machen
                new Timer(WelriBexShared.AppSettingsClass.RefreshAllAppointmentsInterval * 1000); //ms
            _timerRefreshAllAppointments.Elapsed += TimerRefreshAllAppointments_Elapsed;
            _timerRefreshAllAppointments.AutoReset = true;
            _timerRefreshAllAppointments.Enabled = true;

            // 2 * 24 * 60 * 60 * 1000 = 172,800,000 ms, which still fits in an int. This interval
            // is fixed rather than taken from settings, and the cleanup handler never changes it.
            _timerCleanUp =
                new Timer(2 * 24 * 60 * 60 * 1000); //2 day (24h=86 400 sec - processing time is less than the value)
            _timerCleanUp.Elapsed += TimerCleanUp_Elapsed;
            _timerCleanUp.AutoReset = true;
            _timerCleanUp.Enabled = true;

            _timerContactSync = new Timer(WelriBexShared.AppSettingsClass.ContactSyncInterval * 1000); //ms
            _timerContactSync.Elapsed += TimerContactSync_Elapsed;
            _timerContactSync.AutoReset = true;
            _timerContactSync.Enabled = true;

            // When IsDebug is set, every timer except _timerRefreshAllAppointments is switched off
            // right after being started, so only the calendar push runs on its own.
            if (WelriBexShared.AppSettingsClass.IsDebug)
            {
                _timerHeartbeat.Enabled = false;
                _timerRefreshSettings.Enabled = false;
                _timerRetryQueuedRequests.Enabled = false;
                _timerRefreshAppointmentsFromServer.Enabled = false;
                _timerCleanUp.Enabled = false;
                _timerContactSync.Enabled = false;
            }
        }


        /// <summary>
        /// Logs the OlevManager count, then calls Gateway.Instance.HealthReadiness once per tick.
        /// Exceptions from the call are logged as warnings and do not leave the handler.
        /// </summary>
        private static void TimerHeartbeat_Elapsed(object sender, ElapsedEventArgs e)
        {
            WelriBexShared.Utils.LogMethodName();
            Log.Debug($"Heartbeat info: dic {OlevManager.Count}");

            try
            {
                if (_timerHeartbeat != null) _timerHeartbeat.Enabled = false;

                WelriBexShared.Gateway.Instance.HealthReadiness();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, nameof(TimerHeartbeat_Elapsed));
            }
            finally
            {
                // If Dispose has already disposed the timer, setting Enabled throws
                // ObjectDisposedException, and this empty catch keeps that off the timer thread.
                // The from-server, refresh-all and retry handlers use the same guard.
                try
                {
                    if (_timerHeartbeat != null)
                    {
                        // The interval is read again on each run, so a HeartbeatInterval changed
                        // by a settings refresh applies from the next tick.
                        _timerHeartbeat.Interval = WelriBexShared.AppSettingsClass.HeartbeatInterval * 1000;
                        _timerHeartbeat.Enabled = true;
                    }
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Pulls settings from the server, applies a changed log level, stores the settings and
        /// then reinitializes Substitutes, in that order.
        /// </summary>
        private static void TimerRefreshSettings_Elapsed(object sender, ElapsedEventArgs e)
        {
            WelriBexShared.Utils.LogMethodName();
            try
            {
                if (_timerRefreshSettings != null) _timerRefreshSettings.Enabled = false;

                var newAppSettings = WelriBexShared.Gateway.Instance.ServerSettings();
                // A null response leaves all settings as they are. The return still passes through
                // finally, so the timer restarts.
                if (newAppSettings == null) return;

                // The comparison runs before SetServerSettings, so it sees the old level.
                // Enum.Parse ignores case, so "warning" and "Warning" both map to
                // LogEventLevel.Warning. An unknown name throws and is logged as a warning, and
                // SetServerSettings and the Substitutes refresh are skipped for that run.
                if (newAppSettings.MINIMUM_LOG_LEVEL != WelriBexShared.AppSettingsClass.MinimumLogLevel)
                {
                    Globals.ThisAddIn.SetLoggingLevelSwitch((Serilog.Events.LogEventLevel)Enum.Parse(typeof(Serilog.Events.LogEventLevel), newAppSettings.MINIMUM_LOG_LEVEL, true));
                    // With IsDebug set, the switch is forced back to Verbose whenever the server
                    // changes the level.
                    if (WelriBexShared.AppSettingsClass.IsDebug)
                        Globals.ThisAddIn.SetLoggingLevelSwitch(Serilog.Events.LogEventLevel.Verbose);
                }

                WelriBexShared.AppSettingsClass.SetServerSettings(newAppSettings);

                WelriBexShared.Substitutes.InitializeAsync();
                Log.Debug("Received Substitutes: " + JsonSerializer.Serialize(WelriBexShared.Substitutes.Instance));
            }
            catch (Exception ex)
            {
                Log.Warning(ex, nameof(TimerRefreshSettings_Elapsed));
            }
            finally
            {
                if (_timerRefreshSettings != null)
                {
                    // This is read after SetServerSettings, so a new RefreshSettingsInterval from
                    // this very response already sets the next wait.
                    _timerRefreshSettings.Interval = WelriBexShared.AppSettingsClass.RefreshSettingsInterval * 1000;
                    _timerRefreshSettings.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Pulls the activation state of single appointments from the service and logs how long the
        /// run took.
        /// </summary>
        private static void TimerRefreshAppointmentsFromServer_Elapsed(object sender, ElapsedEventArgs e)
        {
            WelriBexShared.Utils.LogMethodName();
            try
            {
                if (_timerRefreshAppointmentsFromServer != null) _timerRefreshAppointmentsFromServer.Enabled = false;

                // While the gateway reports unhealthy, the pull is skipped for this tick. The
                // finally block still rearms the timer, so the pull is tried again one interval
                // later.
                if (!WelriBexShared.Gateway.IsHealthy)
                {
                    Log.Information("Gateway is not healthy, skipping RefreshAppointmentsFromServer");
                    return;
                }

                var start = DateTime.Now;
                RefreshAppointmentsFromServer();
                Log.Debug($"RefreshAppointmentsFromServer-Duration: {(DateTime.Now - start).TotalSeconds} sec");
            }
            catch (Exception ex)
            {
                Log.Warning(ex, nameof(TimerRefreshAppointmentsFromServer_Elapsed));
            }
            finally
            {
                try
                {
                    if (_timerRefreshAppointmentsFromServer != null)
                    {
                        _timerRefreshAppointmentsFromServer.Interval = WelriBexShared.AppSettingsClass.RefreshAppointmentsFromServerInterval * 1000;
                        _timerRefreshAppointmentsFromServer.Enabled = true;
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Pushes local changes, recurring series first and then single appointments, timing each
        /// separately. Unlike the other gateway-dependent handlers, an unhealthy gateway ends this
        /// run without a log entry.
        /// </summary>
        private static void TimerRefreshAllAppointments_Elapsed(object sender, ElapsedEventArgs e)
        {
            WelriBexShared.Utils.LogMethodName();
            try
            {
                if (_timerRefreshAllAppointments != null) _timerRefreshAllAppointments.Enabled = false;

                if (!WelriBexShared.Gateway.IsHealthy) return;

                var start = DateTime.Now;
                RefreshRecurringAppointments();
                Log.Debug(
                    $"Refresh RefreshRecurringAppointments-Duration: {(DateTime.Now - start).TotalSeconds} sec");

                start = DateTime.Now;
                RefreshAppointments();
                Log.Debug($"Refresh RefreshAppointments-Duration: {(DateTime.Now - start).TotalSeconds} sec");
            }
            catch (Exception ex)
            {
                Log.Warning(ex, nameof(TimerRefreshAllAppointments_Elapsed));
            }
            finally
            {
                try
                {
                    if (_timerRefreshAllAppointments != null)
                    {
                        _timerRefreshAllAppointments.Interval = WelriBexShared.AppSettingsClass.RefreshAllAppointmentsInterval * 1000;
                        _timerRefreshAllAppointments.Enabled = true;
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Calls Gateway.Instance.ProcessQueuedRequests only while the gateway reports healthy, and
        /// logs the duration.
        /// </summary>
        private static void TimerRetryQueuedRequests_Elapsed(object sender, ElapsedEventArgs e)
        {
            WelriBexShared.Utils.LogMethodName();
            try
            {
                if (_timerRetryQueuedRequests != null) _timerRetryQueuedRequests.Enabled = false;

                if (!WelriBexShared.Gateway.IsHealthy)
                {
                    Log.Information("Gateway is not healthy, skipping RetryQueuedRequests");
                    return;
                }

                var start = DateTime.Now;
                WelriBexShared.Gateway.Instance.ProcessQueuedRequests();
                Log.Debug($"RetryQueuedRequests-Duration: {(DateTime.Now - start).TotalSeconds} sec");
            }
            catch (Exception ex)
            {
                Log.Warning(ex, nameof(TimerRetryQueuedRequests_Elapsed));
            }
            finally
            {
                try
                {
                    if (_timerRetryQueuedRequests != null)
                    {
                        _timerRetryQueuedRequests.Interval = WelriBexShared.AppSettingsClass.RetryQueuedRequestsInterval * 1000;
                        _timerRetryQueuedRequests.Enabled = true;
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Runs CleanUp every two days. The interval is not reread here, so it stays at the value
        /// set in SetupTimers.
        /// </summary>
        private static void TimerCleanUp_Elapsed(object sender, ElapsedEventArgs e)
        {
            WelriBexShared.Utils.LogMethodName();

            try
            {
                _timerCleanUp.Enabled = false;

                CleanUp();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, nameof(TimerCleanUp_Elapsed));
            }
            finally
            {
                if (_timerCleanUp != null)
                {
                    _timerCleanUp.Enabled = true;
                }
            }
        }
        private static void TimerContactSync_Elapsed(object sender, ElapsedEventArgs e)
        {
            WelriBexShared.Utils.LogMethodName();
            try
            {
                if (_timerContactSync != null) _timerContactSync.Enabled = false;

                if (!WelriBexShared.Gateway.IsHealthy)
                {
                    Log.Information("Gateway is not healthy, skipping ContactSync");
                    return;
                }

                // No folder argument is passed, so ContactSync walks the stores itself. The
                // Outlook Application object is used here from the timer thread.
                ContactSync(Globals.ThisAddIn.Application);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, nameof(TimerContactSync_Elapsed));
            }
            finally
            {
                if (_timerContactSync != null)
                {
                    _timerContactSync.Interval = WelriBexShared.AppSettingsClass.ContactSyncInterval * 1000;
                    _timerContactSync.Enabled = true;
                }
            }
        }

        private static void TimerCallback(object item)
        {
            WelriBexShared.Utils.LogMethodName();
            try
            {
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Exception: ");
                System.Diagnostics.Debugger.Break();
            }
        }

        /// <summary>
        /// Deletes WelriBex*.log files in the Logs subfolder and QueuedRequests*.txt files in the
        /// app data folder when their last write is more than 14 days ago. A missing Logs folder
        /// makes GetFileSystemEntries throw, and then nothing is deleted in that run.
        /// </summary>
        public static void CleanUp()
        {
            WelriBexShared.Utils.LogMethodName();
            // Example: at 12:00, a file last written at 11:59 fourteen days earlier is older than
            // deleteDate and is deleted, while one written at 12:01 that day is kept. Subfolders
            // of Logs are not searched.
            var deleteDate = DateTime.Now.AddDays(-14);
            var files = Directory.GetFileSystemEntries(WelriBexShared.AppSettingsClass.AppDataPath + "\\Logs",
                "WelriBex*.log",
                SearchOption.TopDirectoryOnly);
            // The queue files are searched in the app data folder itself, not in Logs. Both lists
            // are joined so that one loop handles them.
            files = files.Concat(Directory.GetFileSystemEntries(WelriBexShared.AppSettingsClass.AppDataPath, "QueuedRequests*.txt",
                SearchOption.TopDirectoryOnly)).ToArray();

            foreach (var file in files)
            {
                var lastWriteTime = File.GetLastWriteTime(file);
                // The test is strictly less-than, so a file written exactly at deleteDate survives
                // this run. A locked file makes File.Delete throw out of CleanUp, which leaves
                // later files for the next run.
                if (lastWriteTime < deleteDate)
                    File.Delete(file);
            }
        }


        /// <summary>
        /// For each calendar, this asks the service for the current state of every WelriBex
        /// appointment that ends after yesterday. It writes back the activation flag only when it
        /// differs. It counts every appointment it touches.
        /// </summary>
        public static void RefreshAppointmentsFromServer()
        {
            WelriBexShared.Utils.LogMethodName();
            try
            {
                var cnt = 0;
                // ns stays null only if GetNamespace returns null. An exception here is caught by
                // the outer handler and ends the whole run.
                var ns = Globals.ThisAddIn.Application.GetNamespace("MAPI");
                if (ns == null) return;

                // cutoff is 24 hours before now. The "g" format writes it as the current culture's
                // short date and time inside the Restrict filter, so at 10:30 only non-recurring
                // items ending after 10:30 yesterday are returned.
                var cutoff = DateTime.Now.AddDays(-1);
                var filter = "[End] > '" + cutoff.ToString("g") +
                             "' AND [IsRecurring] = false";

                foreach (Store store in ns.Stores)
                {
                    var folderCalendar = store.GetDefaultFolder(OlDefaultFolders.olFolderCalendar);
                    if (folderCalendar == null || string.IsNullOrEmpty(folderCalendar.FullFolderPath)) continue;
                    if (WelriBexShared.Utils.IsExcludedFolder(folderCalendar, WelriBexShared.AppSettingsClass.ExcludedCalendar)) continue;

                    var itemsCalendar = folderCalendar.Items.Restrict(filter);
                    Log.Debug(
                        $"Refreshing appointments (from server) from calendar {folderCalendar.FullFolderPath}, items: ({itemsCalendar.Count})");

                    foreach (AppointmentItem calendarItem in itemsCalendar)
                    {
                        try
                        {
                            var subject = calendarItem.Subject;
                            var start = calendarItem.Start;

                            // The filter only bounds End, so this also drops items that started
                            // before cutoff even if they end later. An appointment running from
                            // three days ago to tomorrow passes Restrict but is skipped here.
                            if (start < cutoff)
                                continue;

                            var tbEvent = calendarItem.GetEvent();
                            var newerModificationTime = calendarItem.CreationTime
                                                            .AddSeconds(WelriBexShared.AppSettingsClass.ConsideredNewAppointmentWithinSeconds) >=
                                                        DateTime.Now;
                            // Appointments without WelriBex data are left alone and are not
                            // counted.
                            if (tbEvent?.IsWelriBexAppointment == true)
                            {
                                Log.Debug($"Refreshing appointment (from server) {folderCalendar.FullFolderPath} {subject}");

                                var eventRq = new WelriBexShared.Event(calendarItem);
                                var eventRx = WelriBexShared.Gateway.Instance.Event(eventRq);

                                // A response with data and at least one participant is compared
                                // against the local flag. Anything else, including a null
                                // response, falls to the else branch.
                                if (eventRx?.data != null && eventRx.data.participants != null &&
                                        eventRx.data.participants.Any())
                                {
                                    // Only the first participant's flag is compared, against the
                                    // flag that eventRq read from the local item.
                                    if (eventRx.data.participants[0].welribex_activated !=
                                        eventRq.welribex_activated) //only refresh if something changes
                                    {
                                        // The value written is the response's top-level
                                        // data.welribex_activated, not the participant flag that
                                        // was compared. In this branch cnt counts only items whose
                                        // flag differed.
                                        calendarItem.UpdateUserProperty(WelriBexShared.TBUserProperties.welribex_activated, eventRx.data.welribex_activated);
                                        cnt++;
                                    }
                                }
                                else
                                {
                                    // The service gave no usable data here. The item is touched,
                                    // LastSyncTime is reset, and the item is still counted.
                                    calendarItem.Subject =
                                        calendarItem.Subject; //this is only to refresh the icon overlay on nok, otherwise button state does not show with the overlay icon in nok mode
                                    calendarItem.UpdateUserProperty(WelriBexShared.TBUserProperties.LastSyncTime, DateTime.MinValue); //indicator to refresh icon
                                    cnt++;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Warning(ex, nameof(RefreshAppointmentsFromServer));
                        }
                        finally
                        {
                            // This is cleared after every WelriBex and non-WelriBex item, whether
                            // an update ran or threw, so the flag does not carry into the next
                            // item.
                            WelriBexShared.AppointmentItemExtensions.IsUserPropertyUpdating = false;
                        }
                        // Releases this item's COM wrapper before the loop moves on.
                        calendarItem.ReleaseComObject();
                    }

                    folderCalendar.ReleaseComObject();
                    store.ReleaseComObject();
                }

                ns.ReleaseComObject();
                Log.Information($"{cnt} appointments (from server) were refreshed");
            }
            catch (Exception ex)
            {
                Log.Warning(ex, nameof(RefreshAppointmentsFromServer));
            }
        }
        /// <summary>
        /// This sends locally changed, non-recurring WelriBex appointments that end after
        /// yesterday to the service. It skips items already synced since their last change and
        /// items whose sync is suspended.
        /// </summary>
        public static void RefreshAppointments()
        {
            WelriBexShared.Utils.LogMethodName();

            NameSpace ns = null;
            MAPIFolder folderCalendar = null;
            try
            {
                var cnt = 0;
                try
                {
                    // GetNamespace is tried on the timer thread first. If that throws, it is
                    // retried through FormsSyncContext.Send, which runs the lambda on that context
                    // and blocks until it finishes, so ns is set before the null check.
                    ns = Globals.ThisAddIn.Application.GetNamespace("MAPI");
                }
                catch
                {
                    Globals.ThisAddIn.FormsSyncContext.Send(x =>
                    {
                        ns = Globals.ThisAddIn.Application.GetNamespace("MAPI");
                    }, null);
                }

                if (ns == null) return;
                var cutoff = DateTime.Now.AddDays(-1);
                var filter = "[End] > '" + cutoff.ToString("g") +
                             "' AND [IsRecurring] = false";

                foreach (Store store in ns.Stores)
                {
                    folderCalendar = store.GetDefaultFolder(OlDefaultFolders.olFolderCalendar);
                    if (folderCalendar == null || string.IsNullOrEmpty(folderCalendar.FullFolderPath)) continue;
                    if (WelriBexShared.Utils.IsExcludedFolder(folderCalendar, WelriBexShared.AppSettingsClass.ExcludedCalendar)) continue;

                    var items = folderCalendar.Items;
                    items.IncludeRecurrences = true; //has to be here, otherwise results and performance are wrong
                    try
                    {
                        // A failing sort is swallowed, and the items are then restricted unsorted.
                        items.Sort("[Start]");
                    }
                    catch (Exception ex)
                    {
                        ex.ToString();
                    }

                    // The restrict runs on the same Items object that carries IncludeRecurrences
                    // and the sort, with the same End and IsRecurring filter as the pull from the
                    // server.
                    var itemsCalendar = items.Restrict(filter);
                    Log.Debug(
                        $"Refreshing appointments from calendar {folderCalendar.FullFolderPath}, items: ({itemsCalendar.Count})");

                    foreach (AppointmentItem calendarItem in itemsCalendar)
                    {
                        try
                        {
                            var subject = calendarItem.Subject;
                            var end = calendarItem.End;


                            // End is checked again in code, so an item the filter let through with
                            // an End at or before cutoff is still skipped.
                            if (end < cutoff)
                                continue;

                            if (calendarItem.GetEvent()?.IsWelriBexAppointment != true)
                            {
                                continue;
                            }

                            // An item synced since its last change is skipped: with SyncTime 10:05
                            // and LastModificationTime 10:00 it is skipped, while a change at
                            // 10:06 makes it eligible. A null SyncTime makes the comparison false,
                            // so items that were never synced go on.
                            if (calendarItem.GetEvent()?.SyncTime >= calendarItem.LastModificationTime)
                            {
                                continue;
                            }

                            // While SyncSuspendedTime lies in the future, the item waits. A null
                            // value compares false and does not suspend the item.
                            if (calendarItem.GetEvent()?.SyncSuspendedTime > DateTime.Now)
                            {
                                Log.Debug(
                                    $"Sync: Suspended {subject} until {calendarItem.GetEvent()?.SyncSuspendedTime}, last sync {WelriBexShared.DateTimeExtensions.ToPretty(calendarItem.GetEvent()?.SyncTime)}, mod {WelriBexShared.DateTimeExtensions.ToPretty(calendarItem.LastModificationTime)}");
                                continue;
                            }

                            // Only items for which UpdateServer returns true are counted. If the
                            // call throws, the error is logged for that item and the loop
                            // continues.
                            if (OlevManager.UpdateServer(calendarItem)) cnt++;
                        }
                        catch (Exception ex)
                        {
                            Log.Warning(ex, nameof(RefreshAppointments));
                        }

                        calendarItem.ReleaseComObject();
                    }

                    folderCalendar.ReleaseComObject();
                    // The folder is nulled after release so that the finally block does not
                    // release it a second time. If an exception leaves the loop mid-folder,
                    // finally releases it instead.
                    folderCalendar = null;
                    store.ReleaseComObject();
                }

                Log.Information($"{cnt} appointments were refreshed");
            }
            catch (Exception ex)
            {
                Log.Warning(ex, nameof(RefreshAppointments));
            }
            finally
            {
                // IsSaving is reset to false on every exit, including the early return when ns is
                // null.
                OlevManager.IsSaving = false;

                if (folderCalendar != null) folderCalendar.ReleaseComObject();
                if (ns != null) ns.ReleaseComObject();
            }
        }

        /// <summary>
        /// This sends every recurring WelriBex series whose pattern has not ended before
        /// yesterday and that changed since its last sync. A series with no end date is always
        /// considered.
        /// </summary>
        public static void RefreshRecurringAppointments()
        {
            WelriBexShared.Utils.LogMethodName();
            NameSpace ns = null;
            MAPIFolder folderCalendar = null;
            try
            {
                var cnt = 0;
                try
                {
                    // This uses the same fallback to the forms synchronization context as
                    // RefreshAppointments.
                    ns = Globals.ThisAddIn.Application.GetNamespace("MAPI");
                }
                catch
                {
                    Globals.ThisAddIn.FormsSyncContext.Send(x =>
                    {
                        ns = Globals.ThisAddIn.Application.GetNamespace("MAPI");
                    }, null);
                }

                if (ns == null) return;
                var cutoff = DateTime.Now.AddDays(-1);

                foreach (Store store in ns.Stores)
                {
                    folderCalendar = store.GetDefaultFolder(OlDefaultFolders.olFolderCalendar);
                    if (folderCalendar == null || string.IsNullOrEmpty(folderCalendar.FullFolderPath)) continue;
                    if (WelriBexShared.Utils.IsExcludedFolder(folderCalendar, WelriBexShared.AppSettingsClass.ExcludedCalendar)) continue;

                    folderCalendar.Items.IncludeRecurrences =
                        true; //has to be here, otherwise results and performance are wrong

                    try
                    {
                        folderCalendar.Items.Sort("[Start]");
                    }
                    catch (Exception ex)
                    {
                        ex.ToString();
                    }

                    // This filter has no date, so every recurring master is returned, and the
                    // pattern's end date is checked in code below.
                    var filterRecurringDays =
                        "[IsRecurring] = true";

                    var itemsCalendar = folderCalendar.Items.Restrict(filterRecurringDays);
                    Log.Debug(
                        $"Refreshing calendar {folderCalendar.FullFolderPath}, recurring items: ({itemsCalendar.Count})");
                    foreach (AppointmentItem calendarItem in itemsCalendar)
                    {
                        WelriBexShared.Event tbEvent = null;
                        try
                        {
                            var subject = calendarItem.Subject;

                            // The Event is built with the second argument true for recurring
                            // items. LoadRecurrencePattern then fills recurrence_pattern and
                            // returns false when it could not read it, which the log treats as a
                            // caching issue; the series is skipped for this run.
                            tbEvent = new WelriBexShared.Event(calendarItem, true);
                            if (!tbEvent.LoadRecurrencePattern(calendarItem))
                            {
                                Log.Verbose(
                                    $"Sync: RecurrencePattern could not be loaded for {subject}, caching issue!");
                                continue;
                            }
                            if (tbEvent.recurrence_pattern == null) continue;

                            var end = tbEvent.recurrence_pattern.PatternEndDate;
                            // Example: with cutoff at yesterday, a series whose PatternEndDate was
                            // last week is skipped unless NoEndDate is true. A null NoEndDate
                            // counts as not true here.
                            if (end < cutoff && tbEvent.recurrence_pattern.NoEndDate != true)
                            {
                                continue;
                            }

                            var isModified = false;
                            // A missing SyncTime is treated as DateTime.MinValue, so a series that
                            // was never synced always counts as modified.
                            if ((tbEvent.SyncTime ?? DateTime.MinValue) < calendarItem.LastModificationTime)
                                isModified = true;

                            if (!isModified) continue;
                            if (OlevManager.UpdateServer(calendarItem)) cnt++;
                        }
                        catch (Exception ex)
                        {
                            Log.Warning(ex, nameof(RefreshRecurringAppointments));
                        }
                        finally
                        {
                            // The release sits in finally, so it also happens on the continue
                            // paths above.
                            calendarItem.ReleaseComObject();
                        }
                    }

                    folderCalendar.ReleaseComObject();
                    folderCalendar = null;

                    store.ReleaseComObject();
                }

                // ns is nulled after release so that the finally block does not release it again.
                ns.ReleaseComObject();
                ns = null;

                Log.Information($"{cnt} recurring appointments were refreshed");
            }
            catch (Exception ex)
            {
                Log.Warning(ex, nameof(RefreshRecurringAppointments));
            }
            finally
            {
                if (folderCalendar != null) folderCalendar.ReleaseComObject();
                if (ns != null) ns.ReleaseComObject();
            }
        }

        /// <summary>
        /// Uploads contacts. When folderContacts is given, only that folder is synced. Otherwise
        /// stores are walked in order until one yields a non-empty batch. Exceptions are logged as
        /// warnings and not rethrown.
        /// </summary>
        public static void ContactSync(Application app, MAPIFolder folderContacts = null)
        {
            WelriBexShared.Utils.LogMethodName();

            NameSpace ns = null;
            var cntContact = 0;
            try
            {
                // The given folder is synced and the method returns. The return still runs
                // finally, which releases folderContacts, so the caller's folder object is
                // released too, and the "contacts were synced" line is not logged.
                if (folderContacts != null)
                {
                    cntContact += ContactSyncFolder(folderContacts);
                    return;
                }


                ns = app.GetNamespace("MAPI");
                if (ns == null) return;

                foreach (Store store in ns.Stores)
                {
                    folderContacts = store.GetDefaultFolder(OlDefaultFolders.olFolderContacts);
                    var strEntryId = folderContacts.EntryID;

                    if (folderContacts == null || string.IsNullOrEmpty(folderContacts.FullFolderPath)) continue;
                    if (WelriBexShared.Utils.IsExcludedFolder(folderContacts, WelriBexShared.AppSettingsClass.ExcludedContact)) continue;

                    cntContact += ContactSyncFolder(folderContacts);

                    if (folderContacts != null)
                        try
                        {
                            Marshal.ReleaseComObject(folderContacts);
                            folderContacts = null;
                        }
                        catch
                        {
                            // ignored
                        }

                    if (store != null)
                        try
                        {
                            Marshal.ReleaseComObject(store);
                        }
                        catch
                        {
                            // ignored
                        }

                    // The loop stops after the first store that sent anything. If the first
                    // store's folder has no eligible contacts and the second sends 25, later
                    // stores wait for the next tick. At most one batch of ContactSyncBatchSize
                    // contacts goes out per run.
                    if (cntContact > 0) break;
                }

                Log.Information($"{cntContact} contacts were synced");
            }
            catch (Exception ex)
            {
                Log.Warning(ex, nameof(ContactSync));
            }
            finally
            {
                // Releases the folder when an exception left the loop early, and in the
                // single-folder case. Inside the loop the variable is nulled after release, so a
                // completed iteration is not released twice.
                if (folderContacts != null)
                    try
                    {
                        Marshal.ReleaseComObject(folderContacts);
                    }
                    catch
                    {
                        // ignored
                    }

                if (ns != null)
                    try
                    {
                        Marshal.ReleaseComObject(ns);
                    }
                    catch
                    {
                        // ignored
                    }
            }
        }

        /// <summary>
        /// Collects up to ContactSyncBatchSize contacts that need syncing, sends them in one
        /// Contacts request, hands the response to ContinueWithContactSync and returns how many
        /// were sent. Exchange-only addresses are replaced by an SMTP address in the request only.
        /// </summary>
        private static int ContactSyncFolder(MAPIFolder folderContacts)
        {
            WelriBexShared.Utils.LogMethodName();
            var itemsContact = folderContacts.Items;
            Log.Debug($"Syncing contacts {folderContacts.FullFolderPath}, items: ({itemsContact.Count})");
            // An empty folder returns 0 before any request is built.
            if (itemsContact.Count == 0) return 0;
            var batch = new List<ContactItem>();
            var resolvedAddresses = new Dictionary<ContactItem, string>();

            // OfType keeps only ContactItem entries, so other item types in the folder, such as
            // distribution lists, are passed over.
            foreach (ContactItem contact in itemsContact.OfType<ContactItem>())
            {
                // The size check runs before each further contact is looked at, so the batch never
                // grows past ContactSyncBatchSize. Remaining contacts are left for later ticks.
                if (batch.Count() >= WelriBexShared.AppSettingsClass.ContactSyncBatchSize) break;

                var lastTbCompletionTime = contact.GetUserProperty<string>(WelriBexShared.TBUserProperties.LastTbCompletionTime).ToDateTime();
                // With SyncOnlyChangedContacts, a contact is skipped while its stored completion
                // time is later than its last modification. That time is set to now plus
                // GracePeriodForSave, so with a 60 s grace a sync finished at 10:00:00 stores
                // 10:01:00. A Save at 10:00:01 then stays below it and does not count as a change.
                if (WelriBexShared.AppSettingsClass.SyncOnlyChangedContacts)
                    if (lastTbCompletionTime > contact.LastModificationTime)
                        continue;

                var suspendedUntil = contact.GetUserProperty<string>(WelriBexShared.TBUserProperties.SyncSuspendedUntil).ToDateTime();
                // Contacts whose last upload failed carry SyncSuspendedUntil, set five minutes
                // after the failure, and are skipped until then.
                if (suspendedUntil > DateTime.Now) continue;

                Log.Debug("Refreshing contact " + folderContacts.FullFolderPath + " " + contact.Subject);

                // The JSON of the converted contact is used to spot Exchange-style addresses and
                // as the text searched for a fallback address.
                var contactTb = new WelriBexShared.ContactTB(contact);
                var contactJson = JsonSerializer.Serialize(contactTb, WelriBexShared.Utils.JsonSerializerOptions);

                // The "/o=" and "/cn=" markers are parts of an Exchange directory-style address,
                // as opposed to an SMTP address.
                if ((contact.Email1AddressType == "EX" && !contactJson.Contains("/o=")) || contactJson.Contains("/cn="))
                {
                    Log.Information("Exchange contact: " + contactJson);
                    var strMailResolved = GetEMailFromExchange(contact.Email1Address);
                    if (string.IsNullOrEmpty(strMailResolved))
                    {
                        var emailRegex = @"([\w\.\-]+)@([\w\-]+)((\.(\w){2,})+)";
                        var match = Regex.Match(contactJson, emailRegex, RegexOptions.IgnoreCase);
                        if (match.Success)
                        {
                            Log.Debug("Exchange contact alternative eMail address: " + match.Value);
                            strMailResolved = match.Value;
                        }
                    }

                    // The dictionary is keyed by the same ContactItem object that goes into batch,
                    // so the lookup below finds it again.
                    resolvedAddresses[contact] = strMailResolved;
                    batch.Add(contact);
                }
                else
                {
                    batch.Add(contact);
                }
            }

            // The folder's Items collection is released here. The contacts in batch stay alive
            // until ContinueWithContactSync releases them.
            if (itemsContact != null)
                try
                {
                    Marshal.ReleaseComObject(itemsContact);
                }
                catch
                {
                    // ignored
                }

            if (batch.Count() > 0)
            {
                // The index pairing below assumes ContactDto lists req.contacts in the same order
                // as batch.
                var req = new WelriBexShared.ContactDto(batch);
                // The resolved address is sent only; the contact keeps its own.
                for (int i = 0; i < batch.Count; i++)
                    if (resolvedAddresses.TryGetValue(batch[i], out var resolved)) req.contacts[i].email = resolved;
                var rsp = WelriBexShared.Gateway.Instance.Contacts(req);
                ContinueWithContactSync(rsp, batch);
            }

            // The return value is the batch size, counted whether or not the upload succeeded.
            return batch.Count();
        }

        /// <summary>
        /// Records the outcome of an upload on every contact in the batch and saves each one, then
        /// releases every contact's COM wrapper. Batch items are not usable after this call
        /// returns.
        /// </summary>
        private static void ContinueWithContactSync(WelriBexShared.ContactResponseDto rxDto, IList<ContactItem> batch)
        {
            try
            {
                // Only code 200 counts as success, and any other code suspends the whole batch. A
                // null rxDto throws here and is logged, and then nothing is saved.
                if (rxDto.code == 200)
                {
                    foreach (var contactItem in batch)
                    {
                        // The timestamp is pushed GracePeriodForSave seconds into the future so
                        // that the Save on the next line, which updates LastModificationTime,
                        // stays earlier than it.
                        var tbLastCompletionTimeJson =
                            DateTime.Now.AddSeconds(WelriBexShared.AppSettingsClass.GracePeriodForSave).ToPretty();
                        contactItem.UpdateUserProperty(WelriBexShared.TBUserProperties.LastTbCompletionTime, tbLastCompletionTimeJson);
                        contactItem.Save();
                    }
                }
                else
                {
                    foreach (var contactItem in batch)
                    {
                        var userLastTbCompletionTime = contactItem.GetUserProperty<string>(WelriBexShared.TBUserProperties.LastTbCompletionTime);
                        // Example: a failure at 10:00 stores 10:05, and ContactSyncFolder skips
                        // the contact until then. The completion time is only read for the log and
                        // is left unchanged.
                        var suspendedUntil = DateTime.Now.AddMinutes(5).ToPretty();
                        contactItem.UpdateUserProperty(WelriBexShared.TBUserProperties.SyncSuspendedUntil, suspendedUntil);
                        contactItem.Save();

                        Log.Debug("Sync: Failed contact sync " + contactItem.Subject +
                                  ", suspending sync until " + suspendedUntil + ", last sync " +
                                  userLastTbCompletionTime + ", mod " + contactItem.LastModificationTime.ToPretty());
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "System.Exception ContinueWithContactSync()");
            }
            finally
            {
                // This runs on success, failure and exception alike, so every contact in batch is
                // released here once.
                foreach (var contactItem in batch)
                {
                    try
                    {
                        Marshal.ReleaseComObject(contactItem);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Turns an Exchange address into the primary SMTP address through the session's address
        /// book. It returns the empty string when CreateRecipient gives null, the name does not
        /// resolve, or the entry is not an Exchange user. Exceptions are not caught here: they pass
        /// through ContactSyncFolder to ContactSync's catch, which ends that run before the batch
        /// is sent.
        /// </summary>
        private static string GetEMailFromExchange(string exchangeAddress)
        {
            var recipient = Globals.ThisAddIn.Application.Session.CreateRecipient(exchangeAddress);
            if (recipient == null) return "";

            try
            {
                if (recipient.Resolve())
                {
                    // The whole AddressEntry is serialized only for the debug log.
                    var add = JsonSerializer.Serialize(recipient.AddressEntry, WelriBexShared.Utils.JsonSerializerOptions);
                    Log.Debug("Resolved recipient: " + recipient.Name + " - " + add);

                    // GetExchangeUser returns null for entries that are not Exchange users, and
                    // that case falls through to the empty result.
                    var exchangeUser = recipient.AddressEntry.GetExchangeUser();
                    if (exchangeUser != null) return exchangeUser.PrimarySmtpAddress;
                }
            }
            finally
            {
                recipient.ReleaseComObject();
            }

            return "";
        }

        /// <summary>
        /// Stops timers on shutdown. Each block first unhooks the handler so that later ticks no
        /// longer reach it, then disables, closes and disposes the timer. The fields keep their
        /// references, so a handler already running still sees a non-null field in its finally
        /// block.
        /// </summary>
        internal static void Dispose()
        {
            if (_timerHeartbeat != null)
            {
                _timerHeartbeat.Elapsed -= TimerHeartbeat_Elapsed;
                _timerHeartbeat.Enabled = false;
                _timerHeartbeat.Close();
                _timerHeartbeat.Dispose();
            }

            if (_timerRefreshSettings != null)
            {
                _timerRefreshSettings.Elapsed -= TimerRefreshSettings_Elapsed;
                _timerRefreshSettings.Enabled = false;
                _timerRefreshSettings.Close();
                _timerRefreshSettings.Dispose();
            }

            if (_timerRefreshAppointmentsFromServer != null)
            {
                _timerRefreshAppointmentsFromServer.Elapsed -= TimerRefreshAppointmentsFromServer_Elapsed;
                _timerRefreshAppointmentsFromServer.Enabled = false;
                _timerRefreshAppointmentsFromServer.Close();
                _timerRefreshAppointmentsFromServer.Dispose();
            }
            
            if (_timerRetryQueuedRequests != null)
            {
                _timerRetryQueuedRequests.Elapsed -= TimerRetryQueuedRequests_Elapsed;
                _timerRetryQueuedRequests.Enabled = false;
                _timerRetryQueuedRequests.Close();
                _timerRetryQueuedRequests.Dispose();
            }
            
            if (_timerCleanUp != null)
            {
                _timerCleanUp.Elapsed -= TimerCleanUp_Elapsed;
                _timerCleanUp.Enabled = false;
                _timerCleanUp.Close();
                _timerCleanUp.Dispose();
            }

            if (_timerContactSync != null)
            {
                _timerContactSync.Elapsed -= TimerContactSync_Elapsed;
                _timerContactSync.Enabled = false;
                _timerContactSync.Close();
                _timerContactSync.Dispose();
            }
        }
    }
}
