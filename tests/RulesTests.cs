/*
 * Checks the add-in's substitute rules and the UI that enforces them. It covers removal of
 * substitutes outside an event's lead and run-on window, the time range the picker offers, the
 * task pane's Add button, clearing on a moved start, and the advanced settings form's exclusion
 * trees. The constructor resets registry settings before every test. The pane and form tests start
 * the full add-in against a local TestServer and pump UI messages through the AddIn helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using WelriBex.UI;
using WelriBexShared;
using Xunit;

namespace WelriBex.Tests
{
	public class RulesTests
	{
		/// <summary>
		/// xUnit creates a new instance per test, so each test begins with the settings key deleted
		/// and the admin exclusion list empty.
		/// </summary>
		public RulesTests() => AddIn.ResetSettings();

		/// <summary>
		/// Tomorrow at 10:00, so every time lies in the future; Sub takes hour offsets from this
		/// point.
		/// </summary>
		private static readonly DateTime Ten = DateTime.Today.AddDays(1).AddHours(10);

		private static SubstituteTime Sub(double fromHours, double toHours) =>
			new SubstituteTime { substitute_option_id = 11, full_name = "Ben Carter", start_time = Ten.AddHours(fromHours), end_time = Ten.AddHours(toHours) };

		[Fact]
		public void InvalidSubstitutes_ClearTheWholeList_OfTheEventOrOfEachException()
		{
			// A 10:00–11:00 event with 15 minutes lead and 30 minutes run-on gives the window
			// 09:45–11:30. The substitutes 09:45–10:30 and 10:30–11:30 fit and only touch each
			// other, so nothing is removed and the call returns false.
			var kept = new Event { start_time = Ten, end_time = Ten.AddHours(1), lead_time = 15, run_on_time = 30, Substitutes = new List<SubstituteTime> { Sub(-0.25, 0.5), Sub(0.5, 1.5) } };
			// Lead 15 and no run-on give 09:45–11:00. The first substitute starts 0.26 h = 15.6
			// minutes early, which is outside the window, and that one bad entry clears both.
			var early = new Event { start_time = Ten, end_time = Ten.AddHours(1), lead_time = 15, Substitutes = new List<SubstituteTime> { Sub(-0.26, 0), Sub(0, 1) } };
			// The series' own substitute fits 10:00–11:00. The live exception runs 12:00–13:00 but
			// holds a 10:00–11:00 substitute, so only its list is cleared, and the deleted
			// exception's list is left as it was.
			var series = new Event
			{
				start_time = Ten, end_time = Ten.AddHours(1), Substitutes = new List<SubstituteTime> { Sub(0, 1) },
				recurrence_pattern = new EventRecurrencePattern
				{
					Exceptions = new List<RecurrenceException>
					{
						new RecurrenceException { EventX = new Event { start_time = Ten.AddHours(2), end_time = Ten.AddHours(3), Substitutes = new List<SubstituteTime> { Sub(0, 1) } } },
						new RecurrenceException { Deleted = true, EventX = new Event { Substitutes = new List<SubstituteTime> { Sub(0, 1) } } },
					},
				},
			};

			Assert.False(UtilsAddIn.RemoveInvalidSubstitutes(kept));
			Assert.True(UtilsAddIn.RemoveInvalidSubstitutes(early));
			Assert.True(UtilsAddIn.RemoveInvalidSubstitutes(series));

			Assert.Equal(2, kept.Substitutes.Count);
			Assert.Empty(early.Substitutes);
			Assert.Single(series.Substitutes);
			Assert.Empty(series.recurrence_pattern.Exceptions[0].EventX.Substitutes);
			Assert.Single(series.recurrence_pattern.Exceptions[1].EventX.Substitutes);
		}

		[Fact]
		public void Picker_OffersTheFirstGapInTheLeadAndRunOnWindow()
		{
			// A one-hour appointment at 10:00 with 15-minute lead and run-on gives the window
			// 09:45–11:15.
			var at = Mailbox.Parse("{\"stores\":[{\"name\":\"Mailbox\"}]}").NewAppointment("Review", Ten);
			var ev = new Event(at) { IsWelriBexAppointment = true, lead_time = 15, run_on_time = 15 };
			at.UpdateEvent(ev);
			// With no substitutes the picker spans the whole window: Ten minus 15 minutes to Ten
			// plus 75 minutes.
			var empty = new AppointmentControlModel(new List<Substitute>(), at);
			// The substitutes cover 09:45–10:15 and 10:30–11:00, so the first free gap is
			// 10:15–10:30, and the picker offers it.
			ev.Substitutes = new List<SubstituteTime> { Sub(-0.25, 0.25), Sub(0.5, 1) };
			at.UpdateEvent(ev);
			var gap = new AppointmentControlModel(new List<Substitute>(), at);
			// 11:00–12:00 runs past 11:15, so the model drops the whole list on load and still
			// reports itself not dirty.
			ev.Substitutes.Add(Sub(1, 2));
			at.UpdateEvent(ev);
			var pruned = new AppointmentControlModel(new List<Substitute>(), at);

			Assert.Equal((Ten.AddMinutes(-15), Ten.AddMinutes(75)), (empty.PickerStart, empty.PickerEnd));
			Assert.Equal((Ten.AddMinutes(15), Ten.AddMinutes(30)), (gap.PickerStart, gap.PickerEnd));
			Assert.Empty(pruned.mEvent.Substitutes);
			Assert.False(pruned.IsDirty);
		}

		[Fact]
		public void Pane_OfAnActivatedAppointment_IsBuiltBeforeTheRibbonIsLoaded()
		{
			var at = Mailbox.Parse("{\"stores\":[{\"name\":\"Mailbox\"}]}").NewAppointment("Review", Ten);
			at.UpdateEvent(new Event(at) { IsWelriBexAppointment = true, welribex_activated = true });
			// With no ribbon instance, the pane must take the activation flag from the item alone.
			RibbonWelriBex.Instance = null;

			using (var pane = new AppointmentControl(new AppointmentControlModel(new List<Substitute>(), at)))
				Assert.True(pane.Find<CheckBox>("checkBoxActiveForThis").Checked);
		}

		[Fact]
		public void Pane_AddsOnlySubstitutesInsideTheWindowAndNotOverlapping()
		{
			using (var server = new TestServer())
			{
				var app = AddIn.Start(server);
				var at = app.NewAppointment("Audit", Ten);
				at.GetInspector(app);
				var pane = AddIn.Pane();
				var list = pane.Find<ListBox>("listBoxAddedSubs");
				// Sets both pickers, clicks Add and returns the list count, so each assertion
				// shows whether that attempt was accepted.
				int Add(double from, double to)
				{
					pane.Find<DateTimePicker>("dateTimePickerStart").Value = Ten.AddHours(from);
					pane.Find<DateTimePicker>("dateTimePickerEnd").Value = Ten.AddHours(to);
					AddIn.Click(pane.Find<Button>("buttonAddSub"));
					return list.Items.Count;
				}

				// The pane refuses a range starting 30 minutes before the appointment, one ending
				// 30 minutes after its end, and a zero-length range. It accepts 10:00–10:30,
				// refuses 10:15–10:45 because it overlaps, and accepts 10:30–11:00, which only
				// touches the first.
				Assert.Equal(0, Add(-0.5, 0.5));
				Assert.Equal(0, Add(0.5, 1.5));
				Assert.Equal(0, Add(0.5, 0.5));
				Assert.Equal(1, Add(0, 0.5));
				Assert.Equal(1, Add(0.25, 0.75));
				Assert.Equal(2, Add(0.5, 1));
			}
		}

		[Fact]
		public void MovingTheStart_ClearsTheSubstitutes()
		{
			using (var server = new TestServer())
			{
				var app = AddIn.Start(server);
				var at = app.NewAppointment("Audit", Ten);
				var ev = at.GetEvent();
				ev.Substitutes = new List<SubstituteTime> { Sub(0, 0.5) };
				at.UpdateEvent(ev);
				app.ActiveExplorer().Select(at);

				// A two-hour move leaves the stored substitute times behind, so both the item's
				// event and the visible pane list must become empty.
				at.Start = Ten.AddHours(2);

				Assert.Empty(at.GetEvent().Substitutes);
				Assert.Empty(AddIn.Pane().Find<ListBox>("listBoxAddedSubs").Items);
			}
		}

		[Fact]
		public void ExclusionTrees_ListTheStoresAndFolders_AndSaveTheCheckedOnes()
		{
			using (var server = new TestServer())
			{
				AddIn.Start(server);
				// Pre-excludes one store so the contact tree should show it checked.
				AppSettingsClass.ExcludedContact = new List<string> { "Archive" };
				using (var form = new AdvancedSettingsForm())
				{
					form.Show();
					var pages = form.Find<TabControl>("tabControlAdvancedSettings").TabPages;
					var calendars = pages["tabPageExcludedCalendars"].Find<TreeView>("treeCalendar").Nodes;
					var contacts = pages["tabPageExcludedContacts"].Find<TreeView>("treeContact").Nodes;
					var admin = pages["tabPageExcludedByAdmin"].Find<CheckedListBox>("lbExcludedByAdmin").Items.Cast<string>().ToList();
					// Checks the first folder under the first store; closing the form is expected
					// to save the checked nodes.
					calendars[0].Nodes[0].Checked = true;
					form.Close();

					// Top-level nodes are stores, and their children carry full folder paths,
					// which is the form stored in ExcludedCalendar.
					Assert.Equal(new[] { "anna.berg@welribex.example", "Archive" }, calendars.Cast<TreeNode>().Select(x => x.Text));
					Assert.Equal(@"\\anna.berg@welribex.example\Calendar\Team", calendars[0].Nodes.Cast<TreeNode>().Single().Text);
					Assert.Equal(new[] { false, true }, contacts.Cast<TreeNode>().Select(x => x.Checked));
					Assert.Equal(new[] { "Archive" }, admin);
					Assert.Equal(new[] { @"\\anna.berg@welribex.example\Calendar\Team" }, AppSettingsClass.ExcludedCalendar);
					Assert.Equal(new[] { "Archive" }, AppSettingsClass.ExcludedContact);
				}
			}
		}
	}
}
