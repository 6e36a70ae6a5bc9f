using System.Windows.Forms;

namespace WelriBex.UI
{
    partial class AdvancedSettingsForm
    {
        /// <summary>
        ///  Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer? components = null;

        /// <summary>
        ///  Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        ///  Required method for Designer support - do not modify
        ///  the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AdvancedSettingsForm));
            label1 = new Label();
            textBoxFreeText = new TextBox();
            buttonAddFreeText = new Button();
            tabControlAdvancedSettings = new TabControl();
            tabPageExcludedCalendars = new TabPage();
            treeCalendar = new TreeView();
            tabPageExcludedContacts = new TabPage();
            treeContact = new TreeView();
            label4 = new Label();
            tabPageExcludedByAdmin = new TabPage();
            label2 = new Label();
            lbExcludedByAdmin = new CheckedListBox();
            tabPageActivation = new TabPage();
            buttonRefreshSubstitutes = new Button();
            buttonRefreshContacts = new Button();
            buttonRefreshAppointmentsX = new Button();
            buttonRefreshAppointmentsFromServer = new Button();
            buttonServerSettings = new Button();
            buttonRefreshHealth = new Button();
            buttonDeactivate = new Button();
            labelHealth = new Label();
            pictureBoxHealth = new PictureBox();
            labelActivationCodeActivated = new Label();
            labelActivationCodeError = new Label();
            pictureBoxActivationCodeActivated = new PictureBox();
            labelActivationCode = new Label();
            textBoxActivationCode = new TextBox();
            buttonActivate = new Button();
            tabControlAdvancedSettings.SuspendLayout();
            tabPageExcludedCalendars.SuspendLayout();
            tabPageExcludedContacts.SuspendLayout();
            tabPageExcludedByAdmin.SuspendLayout();
            tabPageActivation.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)pictureBoxHealth).BeginInit();
            ((System.ComponentModel.ISupportInitialize)pictureBoxActivationCodeActivated).BeginInit();
            SuspendLayout();
            // 
            // label1
            // 
            resources.ApplyResources(label1, "label1");
            label1.Name = "label1";
            // 
            // textBoxFreeText
            // 
            resources.ApplyResources(textBoxFreeText, "textBoxFreeText");
            textBoxFreeText.Name = "textBoxFreeText";
            // 
            // buttonAddFreeText
            // 
            resources.ApplyResources(buttonAddFreeText, "buttonAddFreeText");
            buttonAddFreeText.Name = "buttonAddFreeText";
            buttonAddFreeText.UseVisualStyleBackColor = true;
            buttonAddFreeText.Click += ButtonAddFreeText_Click;
            // 
            // tabControlAdvancedSettings
            // 
            tabControlAdvancedSettings.Controls.Add(tabPageExcludedCalendars);
            tabControlAdvancedSettings.Controls.Add(tabPageExcludedContacts);
            tabControlAdvancedSettings.Controls.Add(tabPageExcludedByAdmin);
            tabControlAdvancedSettings.Controls.Add(tabPageActivation);
            resources.ApplyResources(tabControlAdvancedSettings, "tabControlAdvancedSettings");
            tabControlAdvancedSettings.Name = "tabControlAdvancedSettings";
            tabControlAdvancedSettings.SelectedIndex = 0;
            // 
            // tabPageExcludedCalendars
            // 
            tabPageExcludedCalendars.Controls.Add(treeCalendar);
            tabPageExcludedCalendars.Controls.Add(buttonAddFreeText);
            tabPageExcludedCalendars.Controls.Add(textBoxFreeText);
            tabPageExcludedCalendars.Controls.Add(label1);
            resources.ApplyResources(tabPageExcludedCalendars, "tabPageExcludedCalendars");
            tabPageExcludedCalendars.Name = "tabPageExcludedCalendars";
            tabPageExcludedCalendars.UseVisualStyleBackColor = true;
            // 
            // treeCalendar
            // 
            resources.ApplyResources(treeCalendar, "treeCalendar");
            treeCalendar.CausesValidation = false;
            treeCalendar.CheckBoxes = true;
            treeCalendar.Name = "treeCalendar";
            treeCalendar.Nodes.AddRange(new TreeNode[] { (TreeNode)resources.GetObject("treeCalendar.Nodes"), (TreeNode)resources.GetObject("treeCalendar.Nodes1") });
            treeCalendar.AfterCheck += Tree_AfterCheck;
            treeCalendar.DoubleClick += Tree_DoubleClick;
            treeCalendar.AfterSelect += Tree_AfterSelect;
            // 
            // tabPageExcludedContacts
            // 
            tabPageExcludedContacts.Controls.Add(treeContact);
            tabPageExcludedContacts.Controls.Add(label4);
            resources.ApplyResources(tabPageExcludedContacts, "tabPageExcludedContacts");
            tabPageExcludedContacts.Name = "tabPageExcludedContacts";
            tabPageExcludedContacts.UseVisualStyleBackColor = true;
            // 
            // treeContact
            // 
            resources.ApplyResources(treeContact, "treeContact");
            treeContact.CheckBoxes = true;
            treeContact.Name = "treeContact";
            treeContact.AfterCheck += Tree_AfterCheck;
            treeContact.DoubleClick += Tree_DoubleClick;
            treeContact.AfterSelect += Tree_AfterSelect;
            // 
            // label4
            // 
            resources.ApplyResources(label4, "label4");
            label4.Name = "label4";
            // 
            // tabPageExcludedByAdmin
            // 
            tabPageExcludedByAdmin.Controls.Add(label2);
            tabPageExcludedByAdmin.Controls.Add(lbExcludedByAdmin);
            resources.ApplyResources(tabPageExcludedByAdmin, "tabPageExcludedByAdmin");
            tabPageExcludedByAdmin.Name = "tabPageExcludedByAdmin";
            tabPageExcludedByAdmin.UseVisualStyleBackColor = true;
            // 
            // label2
            // 
            resources.ApplyResources(label2, "label2");
            label2.Name = "label2";
            // 
            // lbExcludedByAdmin
            // 
            resources.ApplyResources(lbExcludedByAdmin, "lbExcludedByAdmin");
            lbExcludedByAdmin.FormattingEnabled = true;
            lbExcludedByAdmin.Name = "lbExcludedByAdmin";
            // 
            // tabPageActivation
            // 
            tabPageActivation.Controls.Add(buttonRefreshSubstitutes);
            tabPageActivation.Controls.Add(buttonRefreshContacts);
            tabPageActivation.Controls.Add(buttonRefreshAppointmentsX);
            tabPageActivation.Controls.Add(buttonRefreshAppointmentsFromServer);
            tabPageActivation.Controls.Add(buttonServerSettings);
            tabPageActivation.Controls.Add(buttonRefreshHealth);
            tabPageActivation.Controls.Add(buttonDeactivate);
            tabPageActivation.Controls.Add(labelHealth);
            tabPageActivation.Controls.Add(pictureBoxHealth);
            tabPageActivation.Controls.Add(labelActivationCodeActivated);
            tabPageActivation.Controls.Add(labelActivationCodeError);
            tabPageActivation.Controls.Add(pictureBoxActivationCodeActivated);
            tabPageActivation.Controls.Add(labelActivationCode);
            tabPageActivation.Controls.Add(textBoxActivationCode);
            tabPageActivation.Controls.Add(buttonActivate);
            resources.ApplyResources(tabPageActivation, "tabPageActivation");
            tabPageActivation.Name = "tabPageActivation";
            tabPageActivation.UseVisualStyleBackColor = true;
            // 
            // buttonRefreshSubstitutes
            // 
            resources.ApplyResources(buttonRefreshSubstitutes, "buttonRefreshSubstitutes");
            buttonRefreshSubstitutes.Name = "buttonRefreshSubstitutes";
            buttonRefreshSubstitutes.UseVisualStyleBackColor = true;
            buttonRefreshSubstitutes.Click += ButtonRefreshSubstitutes_Click;
            // 
            // buttonRefreshContacts
            // 
            resources.ApplyResources(buttonRefreshContacts, "buttonRefreshContacts");
            buttonRefreshContacts.Name = "buttonRefreshContacts";
            buttonRefreshContacts.UseVisualStyleBackColor = true;
            buttonRefreshContacts.Click += ButtonRefreshContacts_Click;
            // 
            // buttonRefreshAppointmentsX
            // 
            resources.ApplyResources(buttonRefreshAppointmentsX, "buttonRefreshAppointmentsX");
            buttonRefreshAppointmentsX.Name = "buttonRefreshAppointmentsX";
            buttonRefreshAppointmentsX.UseVisualStyleBackColor = true;
            buttonRefreshAppointmentsX.Click += ButtonRefreshAppointments_Click;
            // 
            // buttonRefreshAppointmentsFromServer
            // 
            resources.ApplyResources(buttonRefreshAppointmentsFromServer, "buttonRefreshAppointmentsFromServer");
            buttonRefreshAppointmentsFromServer.Name = "buttonRefreshAppointmentsFromServer";
            buttonRefreshAppointmentsFromServer.UseVisualStyleBackColor = true;
            buttonRefreshAppointmentsFromServer.Click += ButtonRefreshAppointmentsFromServer_Click;
            // 
            // buttonServerSettings
            // 
            resources.ApplyResources(buttonServerSettings, "buttonServerSettings");
            buttonServerSettings.Name = "buttonServerSettings";
            buttonServerSettings.UseVisualStyleBackColor = true;
            buttonServerSettings.Click += ButtonServerSettings_Click;
            // 
            // buttonRefreshHealth
            // 
            resources.ApplyResources(buttonRefreshHealth, "buttonRefreshHealth");
            buttonRefreshHealth.Name = "buttonRefreshHealth";
            buttonRefreshHealth.UseVisualStyleBackColor = true;
            buttonRefreshHealth.Click += ButtonRefreshHealth_Click;
            // 
            // buttonDeactivate
            // 
            resources.ApplyResources(buttonDeactivate, "buttonDeactivate");
            buttonDeactivate.Name = "buttonDeactivate";
            buttonDeactivate.UseVisualStyleBackColor = true;
            buttonDeactivate.Click += ButtonDeactivate_Click;
            // 
            // labelHealth
            // 
            resources.ApplyResources(labelHealth, "labelHealth");
            labelHealth.Name = "labelHealth";
            // 
            // pictureBoxHealth
            // 
            resources.ApplyResources(pictureBoxHealth, "pictureBoxHealth");
            pictureBoxHealth.Name = "pictureBoxHealth";
            pictureBoxHealth.TabStop = false;
            // 
            // labelActivationCodeActivated
            // 
            resources.ApplyResources(labelActivationCodeActivated, "labelActivationCodeActivated");
            labelActivationCodeActivated.Name = "labelActivationCodeActivated";
            // 
            // labelActivationCodeError
            // 
            labelActivationCodeError.ForeColor = System.Drawing.Color.Red;
            resources.ApplyResources(labelActivationCodeError, "labelActivationCodeError");
            labelActivationCodeError.Name = "labelActivationCodeError";
            // 
            // pictureBoxActivationCodeActivated
            // 
            resources.ApplyResources(pictureBoxActivationCodeActivated, "pictureBoxActivationCodeActivated");
            pictureBoxActivationCodeActivated.Name = "pictureBoxActivationCodeActivated";
            pictureBoxActivationCodeActivated.TabStop = false;
            // 
            // labelActivationCode
            // 
            resources.ApplyResources(labelActivationCode, "labelActivationCode");
            labelActivationCode.Name = "labelActivationCode";
            // 
            // textBoxActivationCode
            // 
            resources.ApplyResources(textBoxActivationCode, "textBoxActivationCode");
            textBoxActivationCode.Name = "textBoxActivationCode";
            // 
            // buttonActivate
            // 
            resources.ApplyResources(buttonActivate, "buttonActivate");
            buttonActivate.Name = "buttonActivate";
            buttonActivate.UseVisualStyleBackColor = true;
            buttonActivate.Click += ButtonActivate_Click;
            // 
            // AdvancedSettingsForm
            // 
            AcceptButton = buttonActivate;
            resources.ApplyResources(this, "$this");
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            Controls.Add(tabControlAdvancedSettings);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "AdvancedSettingsForm";
            FormClosing += AdvancedSettingsForm_FormClosing;
            Load += AdvancedSettingsForm_Load;
            tabControlAdvancedSettings.ResumeLayout(false);
            tabPageExcludedCalendars.ResumeLayout(false);
            tabPageExcludedCalendars.PerformLayout();
            tabPageExcludedContacts.ResumeLayout(false);
            tabPageExcludedContacts.PerformLayout();
            tabPageExcludedByAdmin.ResumeLayout(false);
            tabPageExcludedByAdmin.PerformLayout();
            tabPageActivation.ResumeLayout(false);
            tabPageActivation.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)pictureBoxHealth).EndInit();
            ((System.ComponentModel.ISupportInitialize)pictureBoxActivationCodeActivated).EndInit();
            ResumeLayout(false);
        }

        #endregion
    }
}
