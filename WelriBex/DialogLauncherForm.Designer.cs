namespace WelriBex
{
    partial class DialogLauncherForm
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

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DialogLauncherForm));
            this.buttonOK = new System.Windows.Forms.Button();
            this.linkLabelWeb = new System.Windows.Forms.LinkLabel();
            this.labelDebug = new System.Windows.Forms.Label();
            this.labelRelease = new System.Windows.Forms.Label();
            this.linkLabelEMail = new System.Windows.Forms.LinkLabel();
            this.panelOffline = new System.Windows.Forms.Panel();
            this.buttonAdvancedSettings = new System.Windows.Forms.Button();
            this.webView = new Microsoft.Web.WebView2.WinForms.WebView2();
            this.checkBoxDebugInfo = new System.Windows.Forms.CheckBox();
            this.checkBoxViewOffline = new System.Windows.Forms.CheckBox();
            this.checkBoxViewOnline = new System.Windows.Forms.CheckBox();
            this.panelOffline.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.webView)).BeginInit();
            this.SuspendLayout();
            // 
            // buttonOK
            // 
            this.buttonOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.buttonOK.Location = new System.Drawing.Point(266, 789);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(49, 23);
            this.buttonOK.TabIndex = 0;
            this.buttonOK.Text = "OK";
            this.buttonOK.UseVisualStyleBackColor = true;
            this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
            // 
            // linkLabelWeb
            // 
            this.linkLabelWeb.AutoSize = true;
            this.linkLabelWeb.Location = new System.Drawing.Point(12, 71);
            this.linkLabelWeb.Name = "linkLabelWeb";
            this.linkLabelWeb.Size = new System.Drawing.Size(72, 13);
            this.linkLabelWeb.TabIndex = 1;
            this.linkLabelWeb.TabStop = true;
            this.linkLabelWeb.Text = "linkLabelWeb";
            this.linkLabelWeb.Click += new System.EventHandler(this.linkLabelWeb_Click);
            // 
            // labelDebug
            // 
            this.labelDebug.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Right)));
            this.labelDebug.Location = new System.Drawing.Point(226, 145);
            this.labelDebug.Name = "labelDebug";
            this.labelDebug.Size = new System.Drawing.Size(169, 550);
            this.labelDebug.TabIndex = 2;
            this.labelDebug.Text = "labelDebug";
            // 
            // labelRelease
            // 
            this.labelRelease.Location = new System.Drawing.Point(12, 12);
            this.labelRelease.Name = "labelRelease";
            this.labelRelease.Size = new System.Drawing.Size(379, 33);
            this.labelRelease.TabIndex = 3;
            this.labelRelease.Text = "labelRelease:        Schön, dass Sie WelriBex verwenden! \r\nBei Fragen freuen wir uns über Ihre Mail an:";
            this.labelRelease.Click += new System.EventHandler(this.labelRelease_Click);
            // 
            // linkLabelEMail
            // 
            this.linkLabelEMail.AutoSize = true;
            this.linkLabelEMail.Location = new System.Drawing.Point(12, 48);
            this.linkLabelEMail.Name = "linkLabelEMail";
            this.linkLabelEMail.Size = new System.Drawing.Size(75, 13);
            this.linkLabelEMail.TabIndex = 4;
            this.linkLabelEMail.TabStop = true;
            this.linkLabelEMail.Text = "linkLabelEMail";
            this.linkLabelEMail.Click += new System.EventHandler(this.linkLabelEMail_Click);
            // 
            // panelOffline
            // 
            this.panelOffline.Controls.Add(this.linkLabelEMail);
            this.panelOffline.Controls.Add(this.labelRelease);
            this.panelOffline.Controls.Add(this.linkLabelWeb);
            this.panelOffline.Location = new System.Drawing.Point(1, 2);
            this.panelOffline.Name = "panelOffline";
            this.panelOffline.Size = new System.Drawing.Size(400, 100);
            this.panelOffline.TabIndex = 5;
            // 
            // buttonAdvancedSettings
            // 
            this.buttonAdvancedSettings.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.buttonAdvancedSettings.Location = new System.Drawing.Point(321, 789);
            this.buttonAdvancedSettings.Name = "buttonAdvancedSettings";
            this.buttonAdvancedSettings.Size = new System.Drawing.Size(59, 23);
            this.buttonAdvancedSettings.TabIndex = 5;
            this.buttonAdvancedSettings.Text = "Adv Set";
            this.buttonAdvancedSettings.UseVisualStyleBackColor = true;
            this.buttonAdvancedSettings.Visible = false;
            this.buttonAdvancedSettings.Click += new System.EventHandler(this.ButtonAdvancedSettings_Click);
            // 
            // webView
            // 
            this.webView.AllowExternalDrop = true;
            this.webView.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.webView.CreationProperties = null;
            this.webView.DefaultBackgroundColor = System.Drawing.Color.White;
            this.webView.Location = new System.Drawing.Point(1, 2);
            this.webView.MaximumSize = new System.Drawing.Size(400, 780);
            this.webView.MinimumSize = new System.Drawing.Size(400, 780);
            this.webView.Name = "webView";
            this.webView.Size = new System.Drawing.Size(400, 780);
            this.webView.TabIndex = 0;
            this.webView.ZoomFactor = 1D;
            this.webView.Click += new System.EventHandler(this.webView_Click);
            // 
            // checkBoxDebugInfo
            // 
            this.checkBoxDebugInfo.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.checkBoxDebugInfo.AutoSize = true;
            this.checkBoxDebugInfo.Checked = true;
            this.checkBoxDebugInfo.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxDebugInfo.Location = new System.Drawing.Point(182, 793);
            this.checkBoxDebugInfo.Name = "checkBoxDebugInfo";
            this.checkBoxDebugInfo.Size = new System.Drawing.Size(79, 17);
            this.checkBoxDebugInfo.TabIndex = 7;
            this.checkBoxDebugInfo.Text = "Debug Info";
            this.checkBoxDebugInfo.UseVisualStyleBackColor = true;
            this.checkBoxDebugInfo.CheckedChanged += new System.EventHandler(this.checkBoxDebugInfo_CheckedChanged);
            // 
            // checkBoxViewOffline
            // 
            this.checkBoxViewOffline.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.checkBoxViewOffline.AutoSize = true;
            this.checkBoxViewOffline.Checked = true;
            this.checkBoxViewOffline.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxViewOffline.Location = new System.Drawing.Point(94, 793);
            this.checkBoxViewOffline.Name = "checkBoxViewOffline";
            this.checkBoxViewOffline.Size = new System.Drawing.Size(82, 17);
            this.checkBoxViewOffline.TabIndex = 8;
            this.checkBoxViewOffline.Text = "View Offline";
            this.checkBoxViewOffline.UseVisualStyleBackColor = true;
            this.checkBoxViewOffline.CheckedChanged += new System.EventHandler(this.checkBoxViewOffline_CheckedChanged);
            // 
            // checkBoxViewOnline
            // 
            this.checkBoxViewOnline.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.checkBoxViewOnline.AutoSize = true;
            this.checkBoxViewOnline.Checked = true;
            this.checkBoxViewOnline.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxViewOnline.Location = new System.Drawing.Point(6, 793);
            this.checkBoxViewOnline.Name = "checkBoxViewOnline";
            this.checkBoxViewOnline.Size = new System.Drawing.Size(82, 17);
            this.checkBoxViewOnline.TabIndex = 9;
            this.checkBoxViewOnline.Text = "View Online";
            this.checkBoxViewOnline.UseVisualStyleBackColor = true;
            this.checkBoxViewOnline.CheckedChanged += new System.EventHandler(this.checkBoxViewOnline_CheckedChanged);
            // 
            // DialogLauncherForm
            // 
            this.AcceptButton = this.buttonOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.ClientSize = new System.Drawing.Size(404, 821);
            this.Controls.Add(this.buttonAdvancedSettings);
            this.Controls.Add(this.checkBoxViewOnline);
            this.Controls.Add(this.checkBoxViewOffline);
            this.Controls.Add(this.checkBoxDebugInfo);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.panelOffline);
            this.Controls.Add(this.webView);
            this.Controls.Add(this.labelDebug);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(700, 1000);
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(420, 850);
            this.Name = "DialogLauncherForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "WelriBex Outlook AddIn version 0.0.0";
            this.Load += new System.EventHandler(this.DialogLauncherForm_LoadAsync);
            this.panelOffline.ResumeLayout(false);
            this.panelOffline.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.webView)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Button buttonOK;
        private System.Windows.Forms.LinkLabel linkLabelWeb;
        private System.Windows.Forms.Label labelDebug;
        private System.Windows.Forms.Label labelRelease;
        private System.Windows.Forms.LinkLabel linkLabelEMail;
        private System.Windows.Forms.Panel panelOffline;
        private Microsoft.Web.WebView2.WinForms.WebView2 webView;
        private System.Windows.Forms.CheckBox checkBoxDebugInfo;
        private System.Windows.Forms.CheckBox checkBoxViewOffline;
        private System.Windows.Forms.CheckBox checkBoxViewOnline;
        private System.Windows.Forms.Button buttonAdvancedSettings;
    }
}
