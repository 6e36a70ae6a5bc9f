/*
 * Shows and edits one Outlook appointment's settings: an activation flag, lead and run-on times in
 * 15-minute steps, and a list of substitute time ranges. The constructor reads Outlook's UI
 * language, builds the designer controls, and fills them from the AppointmentControlModel and from
 * AppSettingsClass defaults. Event handlers write edits into Model.mEvent and call
 * UpdateProperties, which recalculates the model, redraws the list and pickers, sets the dirty
 * flag and updates the ribbon. A hidden panel, opened by the settings picture and closed by a
 * label, writes global defaults straight to AppSettingsClass. A new substitute is checked against
 * the model's effective range and the existing entries, and on failure it is rolled back and the
 * offending picker flashes.
 */
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using Serilog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelriBex.UI;
using WelriBexShared;
using Application = System.Windows.Forms.Application;

namespace WelriBex
{
    public partial class AppointmentControl : UserControl
    {
        /// <summary>
        /// Public and assigned once in the constructor; every handler and UpdateProperties reads
        /// and writes the appointment data through it.
        /// </summary>
        public AppointmentControlModel Model;
        public bool HasPictureBoxSettings => Controls.Contains(pictureBoxSettings);

        public AppointmentControl(AppointmentControlModel model)
        {
            Utils.LogMethodName();

            // DPI awareness is requested only on OS major version 6 or later.
            if (Environment.OSVersion.Version.Major >= 6)
                NativeMethods.SetProcessDPIAware();
            Application.EnableVisualStyles();
            // Fallback language ID used when Globals.ThisAddIn is null; otherwise Outlook's UI
            // language ID is used.
            int lcId = 1033;
            if (Globals.ThisAddIn != null)
                lcId = Globals.ThisAddIn.Application.LanguageSettings.LanguageID[MsoAppLanguageID.msoLanguageIDUI];
            // Runs before InitializeComponent, whose ComponentResourceManager lookups follow the
            // current UI culture.
            Utils.SetCultureInfo(lcId);
            InitializeComponent();

            labelSubject.Text = "";

            pictureBoxSettings.Visible = true;
            pictureBoxSettings.Image = ResourceContainer.Instance.ImageSettings;

            groupBoxRegistrySettings.Visible = false;
            groupBoxDeveloper.Visible = AppSettingsClass.IsDebug;

            // The settings picture must sit directly on this control: inside
            // groupBoxRegistrySettings it would be hidden together with that group and the panel
            // could not be reopened.
            if (groupBoxRegistrySettings.Controls.Contains(pictureBoxSettings))
            {
                Log.Fatal("this.groupBoxRegistrySettings.Controls.Contains(pictureBoxSettings)");
            }
            if (!Controls.Contains(pictureBoxSettings))
                Log.Fatal("!this.Controls.Contains(pictureBoxSettings)");

            Model = model;


            // In debug builds an empty substitute list is replaced by two entries, so the
            // add-substitute controls have something to select.
            if (AppSettingsClass.IsDebug)
            {
                if (Model.SubstitutesAvailable.Count == 0)
                    Model.SubstitutesAvailable = new List<Substitute>
                    {
                        new Substitute { full_name = "Debug Sub 1" },
                        new Substitute { full_name = "Debug Sub 2" }
                    };
            }


            comboBoxAvailableSubs.Items.Clear();
            // The combo holds names only; ButtonAddSub_Click maps the chosen name back to a
            // Substitute by full_name, so with duplicate names the first match wins.
            comboBoxAvailableSubs.Items.AddRange(Model.SubstitutesAvailable?.Select(x => x.full_name).ToArray());
            if (comboBoxAvailableSubs.Items.Count > 0)
                comboBoxAvailableSubs.SelectedIndex = 0;

            checkBoxActiveForAll.Checked = AppSettingsClass.IsActiveForAll;

            // FindString selects the first item whose text starts with the stored number, for
            // example "30" for 30; it returns -1 when nothing matches, which leaves the combo
            // unselected.
            comboBoxLeadTimeDefault.SelectedIndex = comboBoxLeadTimeDefault.FindString(AppSettingsClass.LeadTimeDefault.ToString());
            comboBoxRunonTimeDefault.SelectedIndex = comboBoxRunonTimeDefault.FindString(AppSettingsClass.RunonTimeDefault.ToString());

            // Only "en" and "de" prefixes are recognised; any other culture keeps the designer's
            // default of English checked.
            if (AppSettingsClass.CultureInfoName.StartsWith("en"))
                radioButtonEN.Checked = true;
            else if (AppSettingsClass.CultureInfoName.StartsWith("de"))
                radioButtonDE.Checked = true;

            // Setting Checked or SelectedIndex here raises the change handlers wired in
            // InitializeComponent whenever the value actually differs.
            checkBoxActiveForThis.Checked = Model.mEvent.welribex_activated;

            comboBoxLeadTime.SelectedIndex = comboBoxLeadTime.FindString(Model.mEvent.lead_time.ToString());
            comboBoxRunonTime.SelectedIndex = comboBoxRunonTime.FindString(Model.mEvent.run_on_time.ToString());

            listBoxAddedSubs.Items.Clear();
            // The list box holds the SubstituteTime objects themselves, so RemoveSubTime can cast
            // SelectedItem back and remove that same instance from the model.
            listBoxAddedSubs.Items.AddRange(Model.mEvent.Substitutes.ToArray());

            if (Model.CanAccessProperty)
            {
                UpdateProperties(null, false);
                // The backing field is cleared directly, so the initial load does not count as an
                // edit.
                Model._isDirty = false;
            }

            RibbonWelriBex.Instance?.UpdateRibbon_IsActiveChanged(false);
        }

        /// <summary>
        /// The property name decides what is copied from Model._at into Model.mEvent: only Subject
        /// and the Start/End/AllDayEvent group copy anything, and every other name passes straight
        /// to Model.Calculate. Model.IsDirty ends up true if isDirty or startTimer is true, and
        /// false otherwise.
        /// </summary>
        public void UpdateProperties(string property = null, bool isDirty = false, bool startTimer = false)
        {
            switch (property)
            {
                case "Event":
                    break;

                case "Subject":
                    Model.mEvent.Subject = Model._at.Subject;
                    break;

                case "Start":
                case "End":
                case "AllDayEvent":
                    Model.mEvent.start_time = Model._at.Start;
                    Model.mEvent.end_time = Model._at.End;
                    Model.mEvent.all_day_event = Model._at.AllDayEvent;
                    break;

                case "IsActiveForThis":
                    break;

                case "LeadTime":
                    break;

                case "RunonTime":
                    break;

                case "SubstituteTimes":
                    break;

                default:
                    break;
            }

            // Runs after the copy so the calculation sees the new subject and times.
            Model.Calculate(property, false);

            if (UtilsAddIn.RemoveInvalidSubstitutes(Model.mEvent))
                Model.IsDirty = true;

            labelSubject.Text = Model.Subject;
            checkBoxActiveForThis.Checked = Model.mEvent.welribex_activated;

            listBoxAddedSubs.Items.Clear();
            listBoxAddedSubs.Items.AddRange(Model.mEvent.Substitutes.ToArray());

            // DateTime.MinValue lies below DateTimePicker.MinDate and assigning it would throw, so
            // it is mapped to the picker's MinDate.
            dateTimePickerStart.Value = Model.PickerStart == DateTime.MinValue ? dateTimePickerStart.MinDate : Model.PickerStart;
            dateTimePickerEnd.Value = Model.PickerEnd == DateTime.MinValue ? dateTimePickerEnd.MinDate : Model.PickerEnd;

            // All-day events force both offsets to zero and disable their combos; the combos'
            // shown selection is not changed here.
            if (Model.AllDayEvent)
            {
                Model.mEvent.lead_time = 0;
                Model.mEvent.run_on_time = 0;
            }

            comboBoxLeadTime.Enabled = !Model.AllDayEvent;
            comboBoxRunonTime.Enabled = !Model.AllDayEvent;

            Model.IsDirty = isDirty || startTimer;

            RibbonWelriBex.Instance?.UpdateRibbon_IsActiveChanged(false);

            Refresh();
        }

        public void Blink(Control control)
        {
            Utils.LogMethodName();

            // The flashing runs on a task and is not awaited, so the focus change below happens at
            // once.
            Task.Factory.StartNew(() => BlinkInvoked(control));

            ActiveControl = control;
            control.Focus();
        }

        private delegate void BlinkInvokedDelegate(Control control);

        /// <summary>
        /// Runs on a worker thread: flashes the control's background three times on the UI thread,
        /// then restores it.
        /// </summary>
        private void BlinkInvoked(Control control)
        {
            // The original colour is captured once. Iterations 0, 2 and 4 paint LightCoral and 1,
            // 3 and 5 restore it, so the control ends in its original colour after about 900 ms.
            var backColor = control.BackColor;
            for (int i = 0; i < 6; i++)
            {
                var color = i % 2 == 0 ? Color.LightCoral : backColor;
                control.InvokeOnUiThreadIfRequired(() => control.BackColor = color);
                System.Threading.Thread.Sleep(150);
            }
        }

        #region EventHandlers

        private void PictureBoxSettings_Click(object sender, EventArgs e)
        {
            Utils.LogMethodName();

            pictureBoxSettings.Visible = false;
            groupBoxRegistrySettings.Visible = true;
        }

        private void ButtonAddSub_Click(object sender, EventArgs e)
        {
            Utils.LogMethodName();

            // With no name selected, focus moves to the combo and nothing is added.
            if (comboBoxAvailableSubs.SelectedItem == null || comboBoxAvailableSubs.SelectedItem.ToString().Length == 0)
            {
                ActiveControl = comboBoxAvailableSubs;
                comboBoxAvailableSubs.Focus();
                return;
            }

            var s = Model.SubstitutesAvailable.FirstOrDefault(x => x.full_name == comboBoxAvailableSubs.SelectedItem.ToString());
            if (s == null) return;

            var subTime = new SubstituteTime
            {
                substitute_option_id = s.id,
                start_time = dateTimePickerStart.Value,
                end_time = dateTimePickerEnd.Value,
                full_name = s.full_name
            };

            Model.mEvent.Substitutes.Add(subTime);
            // Keeping the list sorted by start_time lets ValidateSubstitute check overlaps only
            // between neighbouring entries.
            Model.mEvent.Substitutes = Model.mEvent.Substitutes.OrderBy(x => x.start_time).ToList();

            // Recalculated before validation, so ValidateSubstitute compares the pickers with the
            // EffectiveStart and EffectiveEnd it produces.
            Model.Calculate(null, false);

            if (!ValidateSubstitute())
            {
                // The rejected entry is removed by reference and the list re-sorted, leaving the
                // model as it was before the click.
                Model.mEvent.Substitutes.Remove(subTime);
                Model.mEvent.Substitutes = Model.mEvent.Substitutes.OrderBy(x => x.start_time).ToList();
                return;
            }

            listBoxAddedSubs.Items.Add(subTime);

            // UpdateProperties rebuilds listBoxAddedSubs from the model, so this list ends up
            // matching mEvent.Substitutes.
            UpdateProperties("SubstituteTimes", true);
        }

        private void ListBoxAddedSubs_DoubleClick(object sender, EventArgs e)
        {
            Utils.LogMethodName();

            RemoveSubTime();
        }

        private void ListBoxAddedSubs_KeyUp(object sender, KeyEventArgs e)
        {
            Utils.LogMethodName();

            // Both Delete and Backspace remove the selected entry.
            if (e.KeyCode == Keys.Delete || e.KeyCode == Keys.Back)
            {
                RemoveSubTime();
            }
        }

        private void CheckBoxActiveForThis_CheckedChanged(object sender, EventArgs e)
        {
            Model.mEvent.welribex_activated = checkBoxActiveForThis.Checked;
            UpdateProperties("IsActiveForThis", true);
            // The ribbon's own flag is kept in step before it is told to refresh with true.
            if (RibbonWelriBex.Instance != null)
                RibbonWelriBex.Instance._isActiveForThis = checkBoxActiveForThis.Checked;
            RibbonWelriBex.Instance?.UpdateRibbon_IsActiveChanged(true);
        }

        private void ComboBoxLeadTime_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The index is turned into minutes: index 3 gives 45. Comparing first skips
            // UpdateProperties when the value is unchanged, as when the constructor selects the
            // stored value.
            if (Model.mEvent.lead_time != (sender as ComboBox).SelectedIndex * 15)
            {
                Model.mEvent.lead_time = (sender as ComboBox).SelectedIndex * 15;
                UpdateProperties("LeadTime", true);
            }
        }

        private void ComboBoxRunonTime_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (Model.mEvent.run_on_time != (sender as ComboBox).SelectedIndex * 15)
            {
                Model.mEvent.run_on_time = (sender as ComboBox).SelectedIndex * 15;
                UpdateProperties("RunonTime", true);
            }
        }

        private void RadioButtonLanguage_CheckedChanged(object sender, EventArgs e)
        {
            Utils.LogMethodName();

            RadioButton rb;
            // Both radio buttons raise this event on every switch; the one being unchecked returns
            // here, as does a choice equal to the stored culture.
            if ((rb = sender as RadioButton) == null || !rb.Checked) return;
            if (AppSettingsClass.CultureInfoName == rb.Tag.ToString()) return;

            AppSettingsClass.CultureInfoName = rb.Tag.ToString();
            Utils.SetCultureInfo(Globals.ThisAddIn.Application.LanguageSettings.LanguageID[MsoAppLanguageID.msoLanguageIDUI]);

            // Size is saved and restored because applying the "$this" resources can reset it.
            var oldSize = Size;

            ComponentResourceManager resources = new ComponentResourceManager(typeof(AppointmentControl));
            resources.ApplyResources(this, "$this");
            // Reapplies every localised property, so texts and layout switch to the new language
            // without rebuilding the control.
            ApplyResourcesRecursively(resources, Controls);

            Size = oldSize;
        }

        private void ButtonRefresh_Click(object sender, EventArgs e)
        {
            // The three refreshes run in this order: server, then recurring appointments, then
            // appointments.
            TimerManager.RefreshAppointmentsFromServer();
            TimerManager.RefreshRecurringAppointments();
            TimerManager.RefreshAppointments();
        }

        private void ButtonContactSync_Click(object sender, EventArgs e)
        {
            TimerManager.ContactSync(Globals.ThisAddIn.Application, null);
        }

        private void LabelCloseSettings_Click(object sender, EventArgs e)
        {
            pictureBoxSettings.Visible = true;
            groupBoxRegistrySettings.Visible = false;
        }

        private void ButtonAdvancedSettings_Click(object sender, EventArgs e)
        {
            var frm = new AdvancedSettingsForm(false);
            // Modal; the control waits here until the dialog closes.
            frm.ShowDialog();
        }

        private void checkBoxActiveForAll_CheckedChanged(object sender, EventArgs e)
        {
            // The global defaults below are saved the moment they change, with no confirmation
            // step.
            AppSettingsClass.IsActiveForAll = (sender as CheckBox).Checked;
        }

        private void comboBoxLeadTimeDefault_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Same conversion as the per-appointment combos: index times 15 minutes.
            AppSettingsClass.LeadTimeDefault = (sender as ComboBox).SelectedIndex * 15;
        }

        private void comboBoxRunonTimeDefault_SelectedIndexChanged(object sender, EventArgs e)
        {
            AppSettingsClass.RunonTimeDefault = (sender as ComboBox).SelectedIndex * 15;
        }

        #endregion EventHandlers

        #region Helper

        private void ApplyResourcesRecursively(ComponentResourceManager resources, Control.ControlCollection controls)
        {
            // Depth-first walk; each control's resources are found by its Name, which matches the
            // designer's resource keys.
            foreach (Control ctl in controls)
            {
                resources.ApplyResources(ctl, ctl.Name);
                ApplyResourcesRecursively(resources, ctl.Controls);
            }
        }

        /// <summary>
        /// Checks run in order and stop at the first failure: start inside the effective range, end
        /// inside it, start before end, then no overlap between sorted neighbours. The offending
        /// picker blinks and false is returned.
        /// </summary>
        private bool ValidateSubstitute()
        {
            if (dateTimePickerStart.Value < Model.EffectiveStart || dateTimePickerStart.Value > Model.EffectiveEnd)
            {
                Blink(dateTimePickerStart);
                return false;
            }
            else if (dateTimePickerEnd.Value < Model.EffectiveStart || dateTimePickerEnd.Value > Model.EffectiveEnd)
            {
                Blink(dateTimePickerEnd);
                return false;
            }
            else if (dateTimePickerStart.Value >= dateTimePickerEnd.Value)
            {
                Blink(dateTimePickerEnd);
                return false;
            }
            else
            {
                // Ranges may touch but not overlap: 9:00–10:00 followed by 10:00–11:00 passes,
                // while 9:00–10:00 followed by 9:30–11:00 fails because 10:00 is later than 9:30.
                for (int i = 0; i < Model.mEvent.Substitutes.Count - 1; i++)
                {
                    if (Model.mEvent.Substitutes[i].start_time >= Model.mEvent.Substitutes[i + 1].start_time)
                    {
                        Blink(dateTimePickerStart);
                        return false;
                    }
                    else if (Model.mEvent.Substitutes[i].end_time > Model.mEvent.Substitutes[i + 1].start_time)
                    {
                        Blink(dateTimePickerStart);
                        return false;
                    }
                }
                return true;
            }
        }

        #endregion Helper

        private void RemoveSubTime()
        {
            // Without a selection nothing happens; otherwise the same instance leaves both the
            // model and the list, and the change is marked dirty.
            if (listBoxAddedSubs.SelectedItem != null)
            {
                var x = (SubstituteTime)listBoxAddedSubs.SelectedItem;
                Model.mEvent.Substitutes.Remove(x);
                listBoxAddedSubs.Items.Remove(listBoxAddedSubs.SelectedItem);
                UpdateProperties("SubstituteTimes", true);
            }
        }
    }
}
