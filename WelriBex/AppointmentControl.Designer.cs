namespace WelriBex
{
    partial class AppointmentControl
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AppointmentControl));
            this.comboBoxAvailableSubs = new System.Windows.Forms.ComboBox();
            this.checkBoxActiveForThis = new System.Windows.Forms.CheckBox();
            this.buttonAddSub = new System.Windows.Forms.Button();
            this.groupBoxAddSub = new System.Windows.Forms.GroupBox();
            this.listBoxAddedSubs = new System.Windows.Forms.ListBox();
            this.labelTo = new System.Windows.Forms.Label();
            this.dateTimePickerEnd = new System.Windows.Forms.DateTimePicker();
            this.labelFrom = new System.Windows.Forms.Label();
            this.dateTimePickerStart = new System.Windows.Forms.DateTimePicker();
            this.groupBoxRegistrySettings = new System.Windows.Forms.GroupBox();
            this.labelDefaultRunonTime = new System.Windows.Forms.Label();
            this.buttonAdvancedSettings = new System.Windows.Forms.Button();
            this.labelCloseSettings = new System.Windows.Forms.Label();
            this.labelDefaultLeadTime = new System.Windows.Forms.Label();
            this.comboBoxRunonTimeDefault = new System.Windows.Forms.ComboBox();
            this.comboBoxLeadTimeDefault = new System.Windows.Forms.ComboBox();
            this.checkBoxActiveForAll = new System.Windows.Forms.CheckBox();
            this.pictureBoxSettings = new System.Windows.Forms.PictureBox();
            this.radioButtonDE = new System.Windows.Forms.RadioButton();
            this.radioButtonEN = new System.Windows.Forms.RadioButton();
            this.groupBoxAppointmentSettings = new System.Windows.Forms.GroupBox();
            this.labelRunonTime = new System.Windows.Forms.Label();
            this.labelLeadTime = new System.Windows.Forms.Label();
            this.comboBoxRunonTime = new System.Windows.Forms.ComboBox();
            this.comboBoxLeadTime = new System.Windows.Forms.ComboBox();
            this.labelSubject = new System.Windows.Forms.Label();
            this.groupBoxDeveloper = new System.Windows.Forms.GroupBox();
            this.buttonContactSync = new System.Windows.Forms.Button();
            this.buttonRefreshAppointments = new System.Windows.Forms.Button();
            this.groupBoxAddSub.SuspendLayout();
            this.groupBoxRegistrySettings.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxSettings)).BeginInit();
            this.groupBoxAppointmentSettings.SuspendLayout();
            this.groupBoxDeveloper.SuspendLayout();
            this.SuspendLayout();
            // 
            // comboBoxAvailableSubs
            // 
            resources.ApplyResources(this.comboBoxAvailableSubs, "comboBoxAvailableSubs");
            this.comboBoxAvailableSubs.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxAvailableSubs.FormattingEnabled = true;
            this.comboBoxAvailableSubs.Name = "comboBoxAvailableSubs";
            // 
            // checkBoxActiveForThis
            // 
            resources.ApplyResources(this.checkBoxActiveForThis, "checkBoxActiveForThis");
            this.checkBoxActiveForThis.Name = "checkBoxActiveForThis";
            this.checkBoxActiveForThis.UseVisualStyleBackColor = true;
            this.checkBoxActiveForThis.CheckedChanged += new System.EventHandler(this.CheckBoxActiveForThis_CheckedChanged);
            // 
            // buttonAddSub
            // 
            resources.ApplyResources(this.buttonAddSub, "buttonAddSub");
            this.buttonAddSub.Name = "buttonAddSub";
            this.buttonAddSub.UseVisualStyleBackColor = true;
            this.buttonAddSub.Click += new System.EventHandler(this.ButtonAddSub_Click);
            // 
            // groupBoxAddSub
            // 
            resources.ApplyResources(this.groupBoxAddSub, "groupBoxAddSub");
            this.groupBoxAddSub.Controls.Add(this.listBoxAddedSubs);
            this.groupBoxAddSub.Controls.Add(this.labelTo);
            this.groupBoxAddSub.Controls.Add(this.buttonAddSub);
            this.groupBoxAddSub.Controls.Add(this.dateTimePickerEnd);
            this.groupBoxAddSub.Controls.Add(this.labelFrom);
            this.groupBoxAddSub.Controls.Add(this.dateTimePickerStart);
            this.groupBoxAddSub.Controls.Add(this.comboBoxAvailableSubs);
            this.groupBoxAddSub.Name = "groupBoxAddSub";
            this.groupBoxAddSub.TabStop = false;
            // 
            // listBoxAddedSubs
            // 
            resources.ApplyResources(this.listBoxAddedSubs, "listBoxAddedSubs");
            this.listBoxAddedSubs.Name = "listBoxAddedSubs";
            this.listBoxAddedSubs.DoubleClick += new System.EventHandler(this.ListBoxAddedSubs_DoubleClick);
            this.listBoxAddedSubs.KeyUp += new System.Windows.Forms.KeyEventHandler(this.ListBoxAddedSubs_KeyUp);
            // 
            // labelTo
            // 
            resources.ApplyResources(this.labelTo, "labelTo");
            this.labelTo.Name = "labelTo";
            // 
            // dateTimePickerEnd
            // 
            resources.ApplyResources(this.dateTimePickerEnd, "dateTimePickerEnd");
            this.dateTimePickerEnd.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
            this.dateTimePickerEnd.Name = "dateTimePickerEnd";
            // 
            // labelFrom
            // 
            resources.ApplyResources(this.labelFrom, "labelFrom");
            this.labelFrom.Name = "labelFrom";
            // 
            // dateTimePickerStart
            // 
            resources.ApplyResources(this.dateTimePickerStart, "dateTimePickerStart");
            this.dateTimePickerStart.CalendarForeColor = System.Drawing.Color.Red;
            this.dateTimePickerStart.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
            this.dateTimePickerStart.Name = "dateTimePickerStart";
            // 
            // groupBoxRegistrySettings
            // 
            resources.ApplyResources(this.groupBoxRegistrySettings, "groupBoxRegistrySettings");
            this.groupBoxRegistrySettings.Controls.Add(this.labelDefaultRunonTime);
            this.groupBoxRegistrySettings.Controls.Add(this.buttonAdvancedSettings);
            this.groupBoxRegistrySettings.Controls.Add(this.labelCloseSettings);
            this.groupBoxRegistrySettings.Controls.Add(this.labelDefaultLeadTime);
            this.groupBoxRegistrySettings.Controls.Add(this.comboBoxRunonTimeDefault);
            this.groupBoxRegistrySettings.Controls.Add(this.comboBoxLeadTimeDefault);
            this.groupBoxRegistrySettings.Controls.Add(this.checkBoxActiveForAll);
            this.groupBoxRegistrySettings.Name = "groupBoxRegistrySettings";
            this.groupBoxRegistrySettings.TabStop = false;
            // 
            // labelDefaultRunonTime
            // 
            resources.ApplyResources(this.labelDefaultRunonTime, "labelDefaultRunonTime");
            this.labelDefaultRunonTime.Name = "labelDefaultRunonTime";
            // 
            // buttonAdvancedSettings
            // 
            resources.ApplyResources(this.buttonAdvancedSettings, "buttonAdvancedSettings");
            this.buttonAdvancedSettings.Name = "buttonAdvancedSettings";
            this.buttonAdvancedSettings.UseVisualStyleBackColor = true;
            this.buttonAdvancedSettings.Click += new System.EventHandler(this.ButtonAdvancedSettings_Click);
            // 
            // labelCloseSettings
            // 
            resources.ApplyResources(this.labelCloseSettings, "labelCloseSettings");
            this.labelCloseSettings.Name = "labelCloseSettings";
            this.labelCloseSettings.Click += new System.EventHandler(this.LabelCloseSettings_Click);
            // 
            // labelDefaultLeadTime
            // 
            resources.ApplyResources(this.labelDefaultLeadTime, "labelDefaultLeadTime");
            this.labelDefaultLeadTime.Name = "labelDefaultLeadTime";
            // 
            // comboBoxRunonTimeDefault
            // 
            resources.ApplyResources(this.comboBoxRunonTimeDefault, "comboBoxRunonTimeDefault");
            this.comboBoxRunonTimeDefault.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxRunonTimeDefault.FormattingEnabled = true;
            this.comboBoxRunonTimeDefault.Items.AddRange(new object[] {
            resources.GetString("comboBoxRunonTimeDefault.Items"),
            resources.GetString("comboBoxRunonTimeDefault.Items1"),
            resources.GetString("comboBoxRunonTimeDefault.Items2"),
            resources.GetString("comboBoxRunonTimeDefault.Items3"),
            resources.GetString("comboBoxRunonTimeDefault.Items4")});
            this.comboBoxRunonTimeDefault.Name = "comboBoxRunonTimeDefault";
            this.comboBoxRunonTimeDefault.SelectedIndexChanged += new System.EventHandler(this.comboBoxRunonTimeDefault_SelectedIndexChanged);
            // 
            // comboBoxLeadTimeDefault
            // 
            resources.ApplyResources(this.comboBoxLeadTimeDefault, "comboBoxLeadTimeDefault");
            this.comboBoxLeadTimeDefault.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxLeadTimeDefault.FormattingEnabled = true;
            this.comboBoxLeadTimeDefault.Items.AddRange(new object[] {
            resources.GetString("comboBoxLeadTimeDefault.Items"),
            resources.GetString("comboBoxLeadTimeDefault.Items1"),
            resources.GetString("comboBoxLeadTimeDefault.Items2"),
            resources.GetString("comboBoxLeadTimeDefault.Items3"),
            resources.GetString("comboBoxLeadTimeDefault.Items4")});
            this.comboBoxLeadTimeDefault.Name = "comboBoxLeadTimeDefault";
            this.comboBoxLeadTimeDefault.SelectedIndexChanged += new System.EventHandler(this.comboBoxLeadTimeDefault_SelectedIndexChanged);
            // 
            // checkBoxActiveForAll
            // 
            resources.ApplyResources(this.checkBoxActiveForAll, "checkBoxActiveForAll");
            this.checkBoxActiveForAll.Name = "checkBoxActiveForAll";
            this.checkBoxActiveForAll.UseVisualStyleBackColor = true;
            this.checkBoxActiveForAll.CheckedChanged += new System.EventHandler(this.checkBoxActiveForAll_CheckedChanged);
            // 
            // pictureBoxSettings
            // 
            resources.ApplyResources(this.pictureBoxSettings, "pictureBoxSettings");
            this.pictureBoxSettings.Name = "pictureBoxSettings";
            this.pictureBoxSettings.TabStop = false;
            this.pictureBoxSettings.Click += new System.EventHandler(this.PictureBoxSettings_Click);
            // 
            // radioButtonDE
            // 
            resources.ApplyResources(this.radioButtonDE, "radioButtonDE");
            this.radioButtonDE.Name = "radioButtonDE";
            this.radioButtonDE.Tag = "de";
            this.radioButtonDE.UseVisualStyleBackColor = true;
            this.radioButtonDE.CheckedChanged += new System.EventHandler(this.RadioButtonLanguage_CheckedChanged);
            // 
            // radioButtonEN
            // 
            resources.ApplyResources(this.radioButtonEN, "radioButtonEN");
            this.radioButtonEN.Checked = true;
            this.radioButtonEN.Name = "radioButtonEN";
            this.radioButtonEN.TabStop = true;
            this.radioButtonEN.Tag = "en";
            this.radioButtonEN.UseVisualStyleBackColor = true;
            this.radioButtonEN.CheckedChanged += new System.EventHandler(this.RadioButtonLanguage_CheckedChanged);
            // 
            // groupBoxAppointmentSettings
            // 
            resources.ApplyResources(this.groupBoxAppointmentSettings, "groupBoxAppointmentSettings");
            this.groupBoxAppointmentSettings.Controls.Add(this.labelRunonTime);
            this.groupBoxAppointmentSettings.Controls.Add(this.labelLeadTime);
            this.groupBoxAppointmentSettings.Controls.Add(this.comboBoxRunonTime);
            this.groupBoxAppointmentSettings.Controls.Add(this.comboBoxLeadTime);
            this.groupBoxAppointmentSettings.Controls.Add(this.checkBoxActiveForThis);
            this.groupBoxAppointmentSettings.Name = "groupBoxAppointmentSettings";
            this.groupBoxAppointmentSettings.TabStop = false;
            // 
            // labelRunonTime
            // 
            resources.ApplyResources(this.labelRunonTime, "labelRunonTime");
            this.labelRunonTime.Name = "labelRunonTime";
            // 
            // labelLeadTime
            // 
            resources.ApplyResources(this.labelLeadTime, "labelLeadTime");
            this.labelLeadTime.Name = "labelLeadTime";
            // 
            // comboBoxRunonTime
            // 
            resources.ApplyResources(this.comboBoxRunonTime, "comboBoxRunonTime");
            this.comboBoxRunonTime.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxRunonTime.FormattingEnabled = true;
            this.comboBoxRunonTime.Items.AddRange(new object[] {
            resources.GetString("comboBoxRunonTime.Items"),
            resources.GetString("comboBoxRunonTime.Items1"),
            resources.GetString("comboBoxRunonTime.Items2"),
            resources.GetString("comboBoxRunonTime.Items3"),
            resources.GetString("comboBoxRunonTime.Items4")});
            this.comboBoxRunonTime.Name = "comboBoxRunonTime";
            this.comboBoxRunonTime.SelectedIndexChanged += new System.EventHandler(this.ComboBoxRunonTime_SelectedIndexChanged);
            // 
            // comboBoxLeadTime
            // 
            resources.ApplyResources(this.comboBoxLeadTime, "comboBoxLeadTime");
            this.comboBoxLeadTime.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxLeadTime.FormattingEnabled = true;
            this.comboBoxLeadTime.Items.AddRange(new object[] {
            resources.GetString("comboBoxLeadTime.Items"),
            resources.GetString("comboBoxLeadTime.Items1"),
            resources.GetString("comboBoxLeadTime.Items2"),
            resources.GetString("comboBoxLeadTime.Items3"),
            resources.GetString("comboBoxLeadTime.Items4")});
            this.comboBoxLeadTime.Name = "comboBoxLeadTime";
            this.comboBoxLeadTime.SelectedIndexChanged += new System.EventHandler(this.ComboBoxLeadTime_SelectedIndexChanged);
            // 
            // labelSubject
            // 
            resources.ApplyResources(this.labelSubject, "labelSubject");
            this.labelSubject.Name = "labelSubject";
            // 
            // groupBoxDeveloper
            // 
            resources.ApplyResources(this.groupBoxDeveloper, "groupBoxDeveloper");
            this.groupBoxDeveloper.Controls.Add(this.buttonContactSync);
            this.groupBoxDeveloper.Controls.Add(this.buttonRefreshAppointments);
            this.groupBoxDeveloper.Controls.Add(this.radioButtonDE);
            this.groupBoxDeveloper.Controls.Add(this.radioButtonEN);
            this.groupBoxDeveloper.Name = "groupBoxDeveloper";
            this.groupBoxDeveloper.TabStop = false;
            // 
            // buttonContactSync
            // 
            resources.ApplyResources(this.buttonContactSync, "buttonContactSync");
            this.buttonContactSync.Name = "buttonContactSync";
            this.buttonContactSync.UseVisualStyleBackColor = true;
            this.buttonContactSync.Click += new System.EventHandler(this.ButtonContactSync_Click);
            // 
            // buttonRefreshAppointments
            // 
            resources.ApplyResources(this.buttonRefreshAppointments, "buttonRefreshAppointments");
            this.buttonRefreshAppointments.Name = "buttonRefreshAppointments";
            this.buttonRefreshAppointments.UseVisualStyleBackColor = true;
            this.buttonRefreshAppointments.Click += new System.EventHandler(this.ButtonRefresh_Click);
            // 
            // AppointmentControl
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.groupBoxRegistrySettings);
            this.Controls.Add(this.pictureBoxSettings);
            this.Controls.Add(this.groupBoxAddSub);
            this.Controls.Add(this.groupBoxDeveloper);
            this.Controls.Add(this.labelSubject);
            this.Controls.Add(this.groupBoxAppointmentSettings);
            this.Name = "AppointmentControl";
            this.groupBoxAddSub.ResumeLayout(false);
            this.groupBoxAddSub.PerformLayout();
            this.groupBoxRegistrySettings.ResumeLayout(false);
            this.groupBoxRegistrySettings.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxSettings)).EndInit();
            this.groupBoxAppointmentSettings.ResumeLayout(false);
            this.groupBoxAppointmentSettings.PerformLayout();
            this.groupBoxDeveloper.ResumeLayout(false);
            this.groupBoxDeveloper.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.ComboBox comboBoxAvailableSubs;
        private System.Windows.Forms.CheckBox checkBoxActiveForThis;
        private System.Windows.Forms.Button buttonAddSub;
        private System.Windows.Forms.ListBox listBoxAddedSubs;
        private System.Windows.Forms.Label labelTo;
        private System.Windows.Forms.DateTimePicker dateTimePickerEnd;
        private System.Windows.Forms.Label labelFrom;
        private System.Windows.Forms.DateTimePicker dateTimePickerStart;
        private System.Windows.Forms.GroupBox groupBoxRegistrySettings;
        private System.Windows.Forms.CheckBox checkBoxActiveForAll;
        private System.Windows.Forms.GroupBox groupBoxAddSub;
        private System.Windows.Forms.GroupBox groupBoxAppointmentSettings;
        private System.Windows.Forms.ComboBox comboBoxRunonTime;
        private System.Windows.Forms.ComboBox comboBoxLeadTime;
        private System.Windows.Forms.Label labelDefaultLeadTime;
        private System.Windows.Forms.ComboBox comboBoxRunonTimeDefault;
        private System.Windows.Forms.ComboBox comboBoxLeadTimeDefault;
        private System.Windows.Forms.PictureBox pictureBoxSettings;
        private System.Windows.Forms.Label labelSubject;
        private System.Windows.Forms.Label labelLeadTime;
        private System.Windows.Forms.Label labelRunonTime;
        private System.Windows.Forms.RadioButton radioButtonDE;
        private System.Windows.Forms.RadioButton radioButtonEN;
        private System.Windows.Forms.Label labelCloseSettings;
        private System.Windows.Forms.GroupBox groupBoxDeveloper;
        private System.Windows.Forms.Button buttonRefreshAppointments;
        private System.Windows.Forms.Button buttonContactSync;
        private System.Windows.Forms.Button buttonAdvancedSettings;
        private System.Windows.Forms.Label labelDefaultRunonTime;
    }
}
