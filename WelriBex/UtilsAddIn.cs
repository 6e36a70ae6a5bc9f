/*
 * Clears an event's substitute time lists when any substitute falls outside the event's window,
 * widened by its lead and run-on minutes. The same check is applied to each non-deleted recurrence
 * exception that carries its own event. A true result tells the caller that at least one list was
 * emptied. A debug-only helper pauses in the debugger whenever a ribbon lookup finds the add-in's
 * ribbon.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using MSO = Microsoft.Office.Interop.Outlook;

namespace WelriBex
{
    public class UtilsAddIn
    {
        /// <summary>
        /// Returns true if the event's own substitute list or any exception's list was replaced
        /// with an empty one.
        /// </summary>
        public static bool RemoveInvalidSubstitutes(WelriBexShared.Event ev)
        {
            bool Found = false;
            int lead_time = ev.lead_time;
            int run_on_time = ev.run_on_time;

            // For example, a 10:00–11:00 event with lead_time 15 and run_on_time 30 allows
            // substitutes from 9:45 to 11:30.
            DateTime earliestStart = ev.start_time.AddMinutes(-lead_time);
            DateTime latestEnd = ev.end_time.AddMinutes(run_on_time);

            IList<WelriBexShared.SubstituteTime> EventSubs = ev.Substitutes;
            if (ev.Substitutes != null && ev.Substitutes.Count > 0)
            {
                foreach (WelriBexShared.SubstituteTime sub in EventSubs)
                {
                    // One out-of-window entry clears the whole list. Reassigning the property
                    // leaves the list that EventSubs still refers to unchanged, so enumeration
                    // finishes normally.
                    if ((sub.start_time < earliestStart) || (sub.end_time > latestEnd))
                    {
                        ev.Substitutes = new List<WelriBexShared.SubstituteTime>();
                        Found = true;
                    }
                }
            }
            if (ev.recurrence_pattern != null && ev.recurrence_pattern.Exceptions != null && ev.recurrence_pattern.Exceptions.Count > 0)
            {
                int lim = ev.recurrence_pattern.Exceptions.Count;
                for (int i = 0; i < lim; i++)
                {
                    WelriBexShared.RecurrenceException ex = ev.recurrence_pattern.Exceptions[i];
                    if (ex != null)
                    {
                        if (!ex.Deleted && ex.EventX != null)
                        {
                            // A temporary event copies only the exception's times and substitutes,
                            // so the recursive call checks them against the exception's own
                            // window.
                            WelriBexShared.Event exceptionEvent = new WelriBexShared.Event() {
                                Substitutes = ex.EventX.Substitutes, 
                                lead_time = ex.EventX.lead_time,
                                run_on_time = ex.EventX.run_on_time,
                                start_time = ex.EventX.start_time,
                                end_time = ex.EventX.end_time
                            };
                            if (RemoveInvalidSubstitutes(exceptionEvent) == true)
                            {
                                // The recursive call emptied only the temporary copy's list, so
                                // the exception's own list is cleared here.
                                ev.recurrence_pattern.Exceptions[i].EventX.Substitutes = new List<WelriBexShared.SubstituteTime>();
                                Found = true;
                            }
                        }
                    }
                }
            }
            return Found;
        }


        [Obsolete]
        public static void DebugRibbon()
        {
            // Returns before any lookup if the add-in globals are not available.
            if (Globals.ThisAddIn == null) return;
            if (Globals.Ribbons == null) return;

            Microsoft.Office.Tools.Ribbon.IRibbonExtension ribbon = Globals.Ribbons.GetRibbon(typeof(RibbonWelriBex));
            if (ribbon != null) System.Diagnostics.Debugger.Break();

            // Checks the active inspector's ribbons, then the active explorer's, then the static
            // instance, and breaks at each match.
            ThisRibbonCollection col = Globals.Ribbons[Globals.ThisAddIn.Application.ActiveInspector()];
            if (col.RibbonWelriBex != null) System.Diagnostics.Debugger.Break();
            ribbon = col.GetRibbon(typeof(RibbonWelriBex));
            if (ribbon != null) System.Diagnostics.Debugger.Break();

            col = Globals.Ribbons[Globals.ThisAddIn.Application.ActiveExplorer()];
            if (col.RibbonWelriBex != null) System.Diagnostics.Debugger.Break();
            ribbon = col.GetRibbon(typeof(RibbonWelriBex));
            if (ribbon != null) System.Diagnostics.Debugger.Break();

            if (RibbonWelriBex.Instance != null) System.Diagnostics.Debugger.Break();
        }
    }
}
