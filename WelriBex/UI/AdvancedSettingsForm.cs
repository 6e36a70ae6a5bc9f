/*
 * Runs a settings dialog for an Outlook add-in, with tabs for excluding calendar and contact
 * folders, a list of admin exclusions shown all checked, and activation. On load it walks every
 * Outlook store through the MAPI namespace and builds two-level check trees from the default
 * calendar and contacts folders. On close it writes the checked node texts back to
 * AppSettingsClass. The activation tab exchanges a code for an API key through Gateway and fetches
 * server settings, or deactivates; RenderActivatedUI and SetHealthImage redraw the status after
 * each such call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.Json;

using Microsoft.Office.Interop.Outlook;

using Serilog;

using WelriBexShared;

namespace WelriBex.UI
{
    public partial class AdvancedSettingsForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Control fields are created and laid out by InitializeComponent; several are made visible
        /// only in AdvancedSettingsForm_Load when AppSettingsClass.IsDebug is set.
        /// </summary>
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox textBoxFreeText;
        private System.Windows.Forms.Button buttonAddFreeText;
        private System.Windows.Forms.TabControl tabControlAdvancedSettings;
        private System.Windows.Forms.TabPage tabPageExcludedCalendars;
        private System.Windows.Forms.TabPage tabPageActivation;
        private System.Windows.Forms.Label labelActivationCode;
        private System.Windows.Forms.TextBox textBoxActivationCode;
        private System.Windows.Forms.Button buttonActivate;
        private System.Windows.Forms.TabPage tabPageExcludedContacts;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.TabPage tabPageExcludedByAdmin;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.CheckedListBox lbExcludedByAdmin;
        private System.Windows.Forms.TreeView treeCalendar;
        private System.Windows.Forms.TreeView treeContact;
        private System.Windows.Forms.Label labelActivationCodeError;
        private System.Windows.Forms.PictureBox pictureBoxActivationCodeActivated;
        private System.Windows.Forms.Label labelActivationCodeActivated;
        private System.Windows.Forms.Label labelHealth;
        private System.Windows.Forms.PictureBox pictureBoxHealth;
        private System.Windows.Forms.Button buttonDeactivate;
        private System.Windows.Forms.Button buttonRefreshHealth;
        private System.Windows.Forms.Button buttonServerSettings;
        private System.Windows.Forms.Button buttonRefreshAppointmentsFromServer;
        private System.Windows.Forms.Button buttonRefreshAppointmentsX;
        private System.Windows.Forms.Button buttonRefreshContacts;
        private System.Windows.Forms.Button buttonRefreshSubstitutes;
        /// <summary>
        /// Set only after FillLists builds both trees without error; while it is false, FormClosing
        /// leaves the saved exclusion lists untouched, so a failed or skipped fill cannot overwrite
        /// them with empty trees.
        /// </summary>
        private bool _listsFilled = false;

        /// <summary>
        /// With activation true the dialog keeps only the activation tab.
        /// </summary>
        public AdvancedSettingsForm(bool activation = false)
        {
            InitializeComponent();

            if (activation)
            {
                // RemoveByKey matches the TabPage Name assigned in InitializeComponent; if a page
                // is renamed, no page matches and nothing is removed.
                tabControlAdvancedSettings.TabPages.RemoveByKey("tabPageExcludedCalendars");
                tabControlAdvancedSettings.TabPages.RemoveByKey("tabPageExcludedContacts");
                tabControlAdvancedSettings.TabPages.RemoveByKey("tabPageExcludedByAdmin");
            }

            // Status is set before the form is shown; the activation and refresh buttons redraw it
            // after each Gateway call.
            RenderActivatedUI();
            SetHealthImage();
        }

        private void AdvancedSettingsForm_Load(object sender, EventArgs e)
        {
            Utils.LogMethodName();

            // These controls are the free-text entry, the health status and the manual refresh
            // buttons.
            if (AppSettingsClass.IsDebug)
            {
                textBoxFreeText.Visible = true;
                buttonAddFreeText.Visible = true;
                pictureBoxHealth.Visible = true;
                labelHealth.Visible = true;
                buttonRefreshHealth.Visible = true;
                buttonServerSettings.Visible = true;
                buttonRefreshSubstitutes.Visible = true;
                buttonRefreshAppointmentsFromServer.Visible = true;
                buttonRefreshAppointmentsX.Visible = true;
                buttonRefreshContacts.Visible = true;
            }

            // FillLists catches and logs its own exceptions, so the activation code box below is
            // filled even if the trees could not be built.
            FillLists();
            textBoxActivationCode.Text = AppSettingsClass.ActivationCodeCurrent;
        }

        private void AdvancedSettingsForm_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
        {
            // Both lists are overwritten from the trees on every close, so a check mark toggled in
            // the dialog takes effect when it closes; trees that FillLists did not finish are not saved.
            if (!_listsFilled) return;
            AppSettingsClass.ExcludedCalendar = GetSaveList(treeCalendar);
            AppSettingsClass.ExcludedContact = GetSaveList(treeContact);
        }

        private void RenderActivatedUI()
        {
            Bitmap image;
            // The activated state needs both the Gateway flag and a non-empty stored API key; if
            // either is missing, the deactivated state is shown.
            if (!Gateway.IsActivated || AppSettingsClass.ApiKey.IsNullOrEmpty())
            {
                labelActivationCodeActivated.Text = Properties.Strings.DeactivatedText;
                image = ResourceContainer.GetResourceBitmap("No.png");
                buttonActivate.Visible = true;
                buttonDeactivate.Visible = false;
                // AcceptButton follows whichever button is visible, so Enter activates or
                // deactivates depending on the current state.
                AcceptButton = buttonActivate;
            }
            else
            {
                labelActivationCodeActivated.Text = Properties.Strings.ActivatedText;
                image = ResourceContainer.GetResourceBitmap("Yes.png");
                buttonActivate.Visible = false;
                buttonDeactivate.Visible = true;
                AcceptButton = buttonDeactivate;
            }
            pictureBoxActivationCodeActivated.Image = image;
        }

        private void SetHealthImage()
        {
            Bitmap image;
            if (!Gateway.IsHealthy)
            {
                labelHealth.Text = Properties.Strings.HealthBadText;
                image = ResourceContainer.GetResourceBitmap("No.png");
            }
            else
            {
                labelHealth.Text = Properties.Strings.HealthGoodText;
                image = ResourceContainer.GetResourceBitmap("Yes.png");
            }
            pictureBoxHealth.Image = image;
        }

        private void FillLists()
        {
            Utils.LogMethodName();

            Microsoft.Office.Interop.Outlook.NameSpace? ns = null;
            MAPIFolder? cFolder = null;

            try
            {
                lbExcludedByAdmin.Items.Clear();

                // Admin exclusions are rebuilt on every fill, all checked; a null entry is shown
                // as an empty string.
                AppSettingsClass.ExcludedByAdmin.ForEach(x => lbExcludedByAdmin.Items.Add(x ?? "", System.Windows.Forms.CheckState.Checked));

                // If GetNamespace returns null, the method returns early and the finally block
                // still runs; _listsFilled stays false, so closing saves nothing.
                ns = Globals.ThisAddIn.Application.GetNamespace("MAPI");

                if (ns is null) return;

                treeCalendar.Nodes.Clear();
                // BeginUpdate stops repainting while nodes are added; the finally block calls
                // EndUpdate on both trees.
                treeCalendar.BeginUpdate();
                treeContact.Nodes.Clear();
                treeContact.BeginUpdate();

                foreach (Store store in ns.Stores)
                {
                    //Calendar Node
                    System.Windows.Forms.TreeNode oNode = treeCalendar.Nodes.Add(store.DisplayName);
                    // A root node's text is the store display name, so a whole store is excluded
                    // by saving that name; the node starts checked if the name is already in the
                    // list.
                    oNode.Checked = AppSettingsClass.ExcludedCalendar.Contains(store.DisplayName);
                    Log.Debug("Calendar-parent added: " + store.DisplayName);

                    // Only the subfolders of the default calendar get nodes; the default folder
                    // itself does not.
                    cFolder = store.GetDefaultFolder(OlDefaultFolders.olFolderCalendar);

                    FillTree(oNode, cFolder, AppSettingsClass.ExcludedCalendar);

                    // COM references are released in each iteration so they do not pile up across
                    // stores.
                    cFolder.ReleaseComObject();

                    //Contact Node

                    oNode = treeContact.Nodes.Add(store.DisplayName);
                    oNode.Checked = AppSettingsClass.ExcludedContact.Contains(store.DisplayName);
                    Log.Debug("Contact-parent added: " + store.DisplayName);

                    cFolder = store.GetDefaultFolder(OlDefaultFolders.olFolderContacts);

                    FillTree(oNode, cFolder, AppSettingsClass.ExcludedContact);

                    cFolder.ReleaseComObject();
                    store.ReleaseComObject();
                }
                // Free-text entries match no store or folder, so they come back as checked root nodes.
                foreach (var entry in AppSettingsClass.ExcludedCalendar.Except(GetSaveList(treeCalendar)).ToList())
                    treeCalendar.Nodes.Add(entry).Checked = true;

                treeCalendar.ExpandAll();
                treeContact.ExpandAll();
                // This is the only place the flag is set, after both trees and the free-text nodes
                // are complete.
                _listsFilled = true;
            }
            catch (System.Exception ex)
            {
                // A partial tree may remain on screen, but _listsFilled stays false, so
                // FormClosing will not save it.
                Log.Warning(ex, "FillLists()");
            }
            finally
            {
                treeCalendar.EndUpdate();
                treeContact.EndUpdate();
                if (ns != null) ns.ReleaseComObject();
                if (cFolder != null) cFolder.ReleaseComObject();
            }
        }

        /// <summary>
        /// Recurses through all subfolders but always passes the store node as parent, so every
        /// descendant becomes a direct child of the store. For example, Calendar\Team and
        /// Calendar\Team\Sprint both sit directly under the store. Each tree is therefore at most
        /// two levels deep, which is exactly what GetSaveList reads.
        /// </summary>
        private void FillTree(System.Windows.Forms.TreeNode parent, MAPIFolder? folder, List<string> excludedList)
        {
            if (folder is null) return;
            foreach (MAPIFolder subFolder in folder.Folders)
            {
                // A folder whose full path contains both braces is skipped with all of its
                // descendants, because the recursion is never entered for it.
                if (subFolder.FullFolderPath.Contains("{") && subFolder.FullFolderPath.Contains("}")) //Sonderordner wie Gelöschte Objekte ausfiltern
                {
                    continue;
                }
                System.Windows.Forms.TreeNode cNode = parent.Nodes.Add(subFolder.FullFolderPath);
                // The node text and the saved value are both the full folder path, so exclusion
                // matching is exact string equality on that path.
                cNode.Checked = excludedList.Contains(subFolder.FullFolderPath);
                Log.Debug("Folder child added to tree: " + subFolder.FullFolderPath);
                FillTree(parent, subFolder, excludedList);

                subFolder.ReleaseComObject();
            }
        }

        /// <summary>
        /// Returns, for each root, the root's text if checked, followed by its checked children.
        /// Example: store A checked, with folder X checked and Y unchecked, gives [A, X]. Only two
        /// levels are read.
        /// </summary>
        private List<string> GetSaveList(System.Windows.Forms.TreeView tree)
        {
            List<string> list = new();

            foreach (System.Windows.Forms.TreeNode oNode in tree.Nodes)
            {
                if (oNode.Checked) list.Add(oNode.Text);
                foreach (System.Windows.Forms.TreeNode cNode in oNode.Nodes) if (cNode.Checked) list.Add(cNode.Text);
            }
            return list;
        }

        private void ButtonActivate_Click(object sender, EventArgs e)
        {
            Utils.LogMethodName();

            labelActivationCodeError.Visible = false;

            // An empty key from GetApiKey means the entered code was rejected.
            string apiKey = Gateway.Instance.GetApiKey(textBoxActivationCode.Text);

            if (apiKey.IsNullOrEmpty())
            {
                labelActivationCodeError.Visible = true;
                labelActivationCodeError.ForeColor = Color.Red;
                labelActivationCodeError.Text = Properties.Strings.ActivationCodeErrorText;
            }
            else
            {
                // PerformClick raises Click only when the button can be selected, so an existing
                // activation is torn down only while the deactivate button is visible. If the user
                // answers No at the prompt, the old state is kept and activation still continues.
                buttonDeactivate.PerformClick();  // Falls Reactivation vorliegt
                // The code and key are stored before the health and server-settings calls below.
                AppSettingsClass.ActivationCodeCurrent = textBoxActivationCode.Text;
                AppSettingsClass.ApiKey = apiKey;

                Gateway.Instance.HealthReadiness();
                ServerSettingsDto serverSettings = Gateway.Instance.ServerSettings();
                AppSettingsClass.SetServerSettings(serverSettings);

                labelActivationCodeError.Visible = true;
                // The success text reuses the error label, so its colour is reset from red to the
                // default.
                labelActivationCodeError.ForeColor = System.Windows.Forms.Control.DefaultForeColor;
                labelActivationCodeError.Text = Properties.Strings.ActivationCodeSuccessText;
                RenderActivatedUI();
                SetHealthImage();
            }
        }

        private void ButtonDeactivate_Click(object sender, EventArgs e)
        {
            Utils.LogMethodName();

            if (System.Windows.Forms.MessageBox.Show(Properties.Strings.DeactivateConfirmationText, Properties.Strings.DeactivateConfirmationCaptionText, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.No) return;

            // The flag is cleared, the gateway is reset and the timers are cleaned up before the
            // stored credentials are cleared; with ApiKey empty, RenderActivatedUI shows the
            // deactivated state.
            Gateway.IsActivated = false;
            Gateway.Instance.Reset(0);
            TimerManager.CleanUp();

            AppSettingsClass.ApiKey = "";
            AppSettingsClass.ActivationCodeCurrent = "";
            AppSettingsClass.ActivationCode = "";

            RenderActivatedUI();
            SetHealthImage();
        }

        private void ButtonAddFreeText_Click(object sender, EventArgs e)
        {
            // Free text becomes a checked root node, added as typed; it is saved on close and
            // restored by the free-text loop in FillLists, since it matches no store or folder.
            treeCalendar.Nodes.Add(textBoxFreeText.Text).Checked = true;
        }

        private void ButtonRefreshHealth_Click(object sender, EventArgs e)
        {
            Utils.LogMethodName();

            // Health is queried again, then both status displays are redrawn from the result.
            Gateway.Instance.HealthReadiness();
            RenderActivatedUI();
            SetHealthImage();
        }

        private void ButtonServerSettings_Click(object sender, EventArgs e)
        {
            Utils.LogMethodName();

            ServerSettingsDto serverSettings = Gateway.Instance.ServerSettings();
            AppSettingsClass.SetServerSettings(serverSettings);

            RenderActivatedUI();
            SetHealthImage();
        }

        private void ButtonRefreshSubstitutes_Click(object sender, EventArgs e)
        {
            Utils.LogMethodName();

            // InitializeAsync is started without await, so the log below serializes
            // Substitutes.Instance as it is when the call returns.
            Substitutes.InitializeAsync();

            Log.Debug("Received Substitutes: " + JsonSerializer.Serialize(Substitutes.Instance));
        }

        private void ButtonRefreshAppointmentsFromServer_Click(object sender, EventArgs e)
        {
            Utils.LogMethodName();

            TimerManager.RefreshAppointmentsFromServer();
        }

        private void ButtonRefreshAppointments_Click(object sender, EventArgs e)
        {
            Utils.LogMethodName();

            // Single and recurring appointments are refreshed one after the other.
            TimerManager.RefreshAppointments();
            TimerManager.RefreshRecurringAppointments();
        }

        private void ButtonRefreshContacts_Click(object sender, EventArgs e)
        {
            Utils.LogMethodName();

            TimerManager.ContactSync(Globals.ThisAddIn.Application, null);
        }

        private void Tree_AfterCheck(object sender, System.Windows.Forms.TreeViewEventArgs e)
        {
            ((System.Windows.Forms.TreeView)sender).HideSelection = true;
            // Wird beim Ausklappen einer Node ausgelöst. Checked sich aber von alleine.
            if (e.Action == System.Windows.Forms.TreeViewAction.Unknown) return;

            // A root's state is copied to all its children; each of these assignments raises
            // AfterCheck with Action Unknown, which returns at the guard above, so there is no
            // recursion.
            if (e.Node.Parent is null)
            {
                foreach (System.Windows.Forms.TreeNode child in e.Node.Nodes) child.Checked = e.Node.Checked;
            }
            else
            {
                if (e.Node.Checked)
                {
                    // Example: a store with folders X, Y and Z stays unchecked after X and Y are
                    // checked and becomes checked once Z is. Unchecking any folder unchecks the
                    // store again.
                    bool parentChecked = true;
                    foreach (System.Windows.Forms.TreeNode sibling in e.Node.Parent.Nodes) if (!sibling.Checked) { parentChecked = false; break; }
                    e.Node.Parent.Checked = parentChecked;
                }
                else
                {
                    e.Node.Parent.Checked = false;
                }
            }
        }

        private void Tree_DoubleClick(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Selecting a node toggles its check box. Because the change is made in code, AfterCheck
        /// sees TreeViewAction.Unknown and returns, so selecting a store node toggles only that
        /// node and not its folders.
        /// </summary>
        private void Tree_AfterSelect(object sender, System.Windows.Forms.TreeViewEventArgs e)
        {
            ((System.Windows.Forms.TreeView)sender).SelectedNode.Checked = !((System.Windows.Forms.TreeView)sender).SelectedNode.Checked;
        }

    }
}
