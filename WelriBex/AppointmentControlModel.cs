/*
 * Wraps an Outlook appointment together with its loaded Event data and keeps derived time windows
 * for the editing UI. The constructor loads the Event and either applies default values or, for an
 * occurrence of a recurring series, copies the parent's substitutes shifted to the occurrence's
 * date. It then runs Calculate and UpdatePickerValues. Calculate clears substitutes when timing
 * changes and widens the appointment by lead and run-on times. UpdatePickerValues finds the first
 * stretch of that window not covered by a substitute. IsDirty records whether anything changed.
 */
using Microsoft.Office.Interop.Outlook;
using System;
using System.Collections.Generic;
using System.Linq;

using Serilog;

using WelriBexShared;
using static WelriBexShared.AppointmentItemExtensions;
using Exception = System.Exception;
using WelriBexShared.Properties;

namespace WelriBex
{
    public class AppointmentControlModel   // the Model in MVC
    {
        public AppointmentItem _at;
        public bool _isDirty;
        private Guid _guid = Guid.NewGuid();

        public bool IsDirty         // if any value has been changed, we flag it for that.
        {
            get => _isDirty;
            set
            {
                // The OR makes the flag sticky: assigning false never clears it, so only a direct
                // write to _isDirty can reset it.
                _isDirty |= value;
            }
        }
      
        public bool CanAccessProperty => _at.CanAccessProperty();

        /// <summary>
        /// Each accessor checks CanAccessProperty first and falls back to an empty string,
        /// DateTime.MinValue or false.
        /// </summary>
        public string Subject => _at.CanAccessProperty() ? _at.Subject : "";
        public DateTime Start => _at.CanAccessProperty() ? _at.Start : DateTime.MinValue;
        public DateTime End => _at.CanAccessProperty() ? _at.End : DateTime.MinValue;
        public bool AllDayEvent => _at.CanAccessProperty() ? _at.AllDayEvent : false;

        public IList<Substitute> SubstitutesAvailable;
        /// <summary>
        /// The appointment's Start and End widened by lead_time before and run_on_time after, both
        /// set by Calculate.
        /// </summary>
        public DateTime EffectiveStart = DateTime.MinValue, EffectiveEnd = DateTime.MinValue;
        /// <summary>
        /// The first gap inside the effective window that no substitute covers, set by
        /// UpdatePickerValues.
        /// </summary>
        public DateTime PickerStart = DateTime.MinValue, PickerEnd = DateTime.MinValue;
        public DateTime LastCalculated = DateTime.MinValue;

        internal Event mEvent;

        public AppointmentControlModel(IList<Substitute> substitutes, AppointmentItem at)
        {
            // Clearing the parameter only affects the local copy; the field keeps the reference.
            _at = at; at = null;
            SubstitutesAvailable = substitutes ?? new List<Substitute>();

            // On early return mEvent stays null, and the effective and picker times keep
            // DateTime.MinValue.
            if (!_at.CanAccessProperty())
            {
                IsDirty = false;
                return;
            }

            mEvent = new Event(_at, false);
            // A null flag is treated the same as false.
            bool isWelriBexAppointment = mEvent.IsWelriBexAppointment ?? false;
            if (!isWelriBexAppointment)
            {
                OlevManager.SetDefaultValues(mEvent);
                mEvent.IsWelriBexAppointment = false;
            }
            else
            {
                // Could just be recurrence instance that we need to pick up those values off the parent.
                if (_at.IsRecurring && _at.RecurrenceState == OlRecurrenceState.olApptOccurrence)
                {
                    try
                    {
                        // The occurrence reuses the parent's substitutes, moved by the whole-day
                        // distance between the two start dates. For example, a parent starting
                        // Monday and an occurrence on Wednesday shift every substitute by two
                        // days. Any failure is only logged.
                        mEvent.Substitutes = ((AppointmentItem)_at.Parent).GetEvent()?.Substitutes ?? new List<SubstituteTime>();
                        
                        // need to adjust the Parent SubstituteTimes.
                        TimeSpan shiftByTimeSpan = _at.Start.Date - ((AppointmentItem)_at.Parent).Start.Date;
                        foreach (SubstituteTime substituteTime in mEvent.Substitutes)
                        {
                            substituteTime.start_time += shiftByTimeSpan;
                            substituteTime.end_time += shiftByTimeSpan;
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Warning(e, "Could not get TBSubstitutes from Parent");
                    }
                }
            }

            // With no property and no drag/drop, Calculate clears substitutes only for a zero
            // duration. The final direct write bypasses the sticky setter, so a freshly loaded
            // model starts clean.
            Calculate(null, false);
            if (UtilsAddIn.RemoveInvalidSubstitutes(mEvent))
                IsDirty = true;
            UpdatePickerValues();
            _isDirty = false;
        }
        public bool Calculate( string property = null, bool dragDrop = false)
        {
            Utils.LogMethodName("- " + property);
            try
            {
                Event oldOne = new Event(_at, false);

                // The condition reduces to: drag/drop, or the changed property is Start, End or
                // AllDayEvent.
                if (!(!dragDrop && !(property == "Start") && !(property == "End")) || property == "AllDayEvent")
                {
                    // on drag/drop, or if Start, End or AllDayEvent changed, wipe out all Substitutes
                    if (mEvent.Substitutes.Any())
                    {
                        mEvent.Substitutes.Clear();
                        Utils.PrintEventComparison(_at);
                        oldOne.Substitutes = mEvent.Substitutes;
                        IsDirty = true;
                    }
                }
                // if duration is 0, then there should be no substitutes (nothing to substitute)
                if (_at.Duration == 0)
                {
                    mEvent.Substitutes.Clear();
                    Utils.PrintEventComparison(_at);
                    oldOne.Substitutes = mEvent.Substitutes;
                    IsDirty = true;
                }

                // these are the ones including lead_time and run_on_times
                DateTime LastModificationTime_old = _at.LastModificationTime;
                DateTime EffectiveStart_old = EffectiveStart, EffectiveEnd_old = EffectiveEnd;
                // Example: Start 10:00 with lead_time 15 gives 09:45; End 11:00 with run_on_time
                // 10 gives 11:10.
                EffectiveStart = Start.AddMinutes(-mEvent.lead_time);
                EffectiveEnd = End.AddMinutes(mEvent.run_on_time);

                UpdatePickerValues();
                // Returns true only when the effective window moved; any exception is swallowed
                // and also yields true.
                return EffectiveStart != EffectiveStart_old || EffectiveEnd != EffectiveEnd_old;
            }
            catch
            {
            }

            return true;
        }

        private void UpdatePickerValues()    // for better TimePicker Control
        {
            PickerStart = EffectiveStart;
            PickerEnd = EffectiveEnd;

            // Walks substitutes in list order. Example: window 09:45–11:10 with substitutes
            // 09:45–10:15 and 10:30–11:00. The first matches PickerStart, giving 10:15–10:30. The
            // second starts after 10:15, so PickerEnd stays 10:30 and the loop stops.
            for (int i = 0; i < mEvent.Substitutes.Count; i++)
            {
                // A substitute starting before the window is only logged and does not move the
                // picker.
                if (mEvent.Substitutes[i].start_time < PickerStart)
                    Log.Information("SubstituteTimes[i].start_time < PickerStart ... should not happen");
                else if (mEvent.Substitutes[i].start_time == PickerStart)
                {
                    PickerStart = mEvent.Substitutes[i].end_time;
                    if (i + 1 < mEvent.Substitutes.Count)
                        PickerEnd = mEvent.Substitutes[i + 1].start_time;
                    else
                        PickerEnd = EffectiveEnd;
                }
                else if (mEvent.Substitutes[i].start_time > PickerStart)
                {
                    PickerEnd = mEvent.Substitutes[i].start_time;
                    break;
                }
            }
        }
    }
}
