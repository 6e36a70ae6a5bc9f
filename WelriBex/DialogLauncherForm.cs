/*
 * Shows a support dialog whose main area is a WebView2 control filled with HTML fetched for one
 * page kind, with a static panel of support mail and web links as the fallback when that content
 * can't be loaded. The constructor only stores the page kind. The Load handler sets the captions,
 * reveals the debug controls only when AppSettingsClass.IsDebug is set, creates a WebView2
 * environment and awaits its initialization. WebView_CoreWebView2InitializationCompleted then
 * either renders the HTML or shows the offline panel. Fetched HTML is kept per page in the static
 * HtmlContentDic, so later instances of the form reuse it for the rest of the process.
 */
using Microsoft.Web.WebView2.Core;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using WelriBex.Properties;
using WelriBex.UI;
using WelriBexShared;
using static WelriBexShared.AppSettingsClass;

namespace WelriBex
{
    public partial class DialogLauncherForm : Form
    {
        /// <summary>
        /// Which gateway page to show; it is also the key into HtmlContentDic.
        /// </summary>
        private DialogLauncherFormPage _page;
        /// <summary>
        /// When true, the finally block of the Load handler closes the form about one second after
        /// initialization has finished or failed.
        /// </summary>
        public bool ShowAndClose { get; set; }

        /// <summary>
        /// Created in the Load handler with a user-data folder under the app data path and handed
        /// to EnsureCoreWebView2Async.
        /// </summary>
        private CoreWebView2Environment _webView2Environment = null;

        /// <summary>
        /// Static cache shared by all instances of the form. An entry holding null or empty text
        /// counts as missing and is fetched again.
        /// </summary>
        public static Dictionary<DialogLauncherFormPage, string> HtmlContentDic = new Dictionary<DialogLauncherFormPage, string>();


        public DialogLauncherForm(DialogLauncherFormPage page)
        {
            _page = page;
            Utils.LogMethodName(" - mode " + page.ToString());
            InitializeComponent();
        }



        /// <summary>
        /// Declared async void because it is an event handler. Failures in environment creation and
        /// initialization are caught below, so the form falls back to the offline panel instead of
        /// throwing.
        /// </summary>
        private async void DialogLauncherForm_LoadAsync(object sender, EventArgs e)
        {
            Utils.LogMethodName("");
            // Replaces the designer caption with the version of the running assembly.
            var caption = $"WelriBexOutlookAddIn Version: {Assembly.GetExecutingAssembly().GetName().Version}";
            this.Text = caption;

            labelRelease.Text = Strings.DialogLauncher_Text;
            linkLabelEMail.Text = SupportEmail;
            linkLabelWeb.Text = "www.vendor.example";
            labelDebug.Text = "";
            // Every optional control starts hidden. Only the debug branch below reveals them at
            // once; otherwise the web view becomes visible only after content has been navigated
            // to.
            checkBoxDebugInfo.Visible = false;
            checkBoxViewOffline.Visible = false;
            checkBoxViewOnline.Visible = false;
            labelDebug.Visible = false;
            panelOffline.Visible = false;
            webView.Visible = false;

            if (AppSettingsClass.IsDebug)
            {
                buttonAdvancedSettings.Visible = true;
                checkBoxDebugInfo.Visible = true;
                checkBoxViewOffline.Visible = true;
                checkBoxViewOnline.Visible = true;
                labelDebug.Visible = true;
                panelOffline.Visible = true;
                webView.Visible = true;
                this.Height = 800;

                // debug only
                StringBuilder infos = new StringBuilder();
                // Debug mode fills labelDebug with status text: the manager count and details,
                // plus the add-in's calendar, item and deleted-folder lists when they exist.
                this.Text = caption += " Status";
                infos.AppendLine($"OlevManagers.Count: {OlevManager.Count}");
                infos.AppendLine(OlevManager.ToStringAll());
                infos.AppendLine();
                if (Globals.ThisAddIn?.CalendarFolderList != null)
                {
                    infos.AppendLine($"CalendarFolders.Count: {Globals.ThisAddIn.CalendarFolderList.Count}");
                    infos.AppendLine(string.Join("\n", Globals.ThisAddIn.CalendarFolderList.Select(x => x.FullFolderPath)));
                    infos.AppendLine();
                }
                if (Globals.ThisAddIn?.ItemsList != null)
                {
                    infos.AppendLine($"ItemsList.Count: {Globals.ThisAddIn.ItemsList.Count}");
                    foreach (var appItem in Globals.ThisAddIn?.ItemsList)
                    {
                        infos.AppendLine($"ItemsList.Items.Count: {appItem.Count}");
                    }
                    infos.AppendLine();
                }
                if (Globals.ThisAddIn?.DeletedFolderList != null)
                {
                    infos.AppendLine($"DelFolders.Count: {Globals.ThisAddIn.DeletedFolderList.Count}");
                    infos.AppendLine(string.Join("\n", Globals.ThisAddIn.DeletedFolderList.Select(x => x.FullFolderPath)));
                    infos.AppendLine();
                }
                infos.AppendLine($"CultureInfo: {Thread.CurrentThread.CurrentUICulture}");
                infos.AppendLine();
                labelDebug.Text = infos.ToString();
                // Calls the handler directly because the designer already set Checked to true and
                // no CheckedChanged event follows. This applies the 600 width and shows the label.
                checkBoxDebugInfo_CheckedChanged(checkBoxDebugInfo, new EventArgs());

            }
            else
            {
                // Outside debug mode the window is locked to its current size by making its
                // minimum and maximum size equal.
                this.MinimumSize = MaximumSize = Size;
            }


            try
            {
                string tempDir = AppSettingsClass.AppDataPath + "\\Temp";
                if (string.IsNullOrEmpty(tempDir)) tempDir = Path.GetTempPath();

                // Subscribed before EnsureCoreWebView2Async so that the handler receives the
                // completion event raised by that call.
                webView.CoreWebView2InitializationCompleted +=
                        new EventHandler<CoreWebView2InitializationCompletedEventArgs>(
                                WebView_CoreWebView2InitializationCompleted
                            );

                CoreWebView2EnvironmentOptions options = null;

                // A null browser folder makes WebView2 use the installed runtime; tempDir serves
                // as the user-data folder.
                _webView2Environment = await CoreWebView2Environment.CreateAsync(
                         null, // this is the path for the browser
                         tempDir,
                         options);

                await webView.EnsureCoreWebView2Async(_webView2Environment);
                // Both this fetch and the one in the completion handler run only while the cache
                // entry is missing or empty. After one successful fetch the other one is skipped.
                if (!HtmlContentDic.ContainsKey(_page) || HtmlContentDic[_page].IsNullOrEmpty())
                    HtmlContentDic[_page] = Gateway.Instance.GetDialogLauncherPage(_page);

            }
            catch (Exception ex)
            {
                // Any failure leaves the static offline panel showing in place of the web view.
                panelOffline.Visible = true;
                webView.Visible = false;
                Log.Information(ex, "Error initializing CoreWebView2Environment for WelriBex");
            }
            finally
            {
                if (ShowAndClose)
                {
                    Thread.Sleep(1000);
                    Close();
                }
            }
        }

        /// <summary>
        /// Fetches again if the cache is still empty, then renders the HTML from memory with
        /// NavigateToString. In every path the web view's visibility is set to the opposite of the
        /// panel's.
        /// </summary>
        private void WebView_CoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            Utils.LogMethodName("");
            try
            {
                if ( !HtmlContentDic.ContainsKey(_page) || HtmlContentDic[_page].IsNullOrEmpty())
                    HtmlContentDic[_page] = Gateway.Instance.GetDialogLauncherPage(_page);
                // This second check catches a fetch that returned null or empty text.
                if (!HtmlContentDic.ContainsKey(_page) || (HtmlContentDic[_page].IsNullOrEmpty()))
                {
                    panelOffline.Visible = true;
                    webView.Visible = !panelOffline.Visible;
                    return;
                }
                webView.NavigateToString(HtmlContentDic[_page]);
                panelOffline.Visible = false;
                webView.Visible = !panelOffline.Visible;
            }
            catch (Exception ex)
            {
                panelOffline.Visible = true;
                webView.Visible = !panelOffline.Visible;
                Log.Information(ex, "Could not retrieve WelriBex content page (Support, LatestVersion, ...)");
            }
        }


        /// <summary>
        /// Closes the dialog, then opens the link text as an http address with the shell's default
        /// handler.
        /// </summary>
        private void linkLabelWeb_Click(object sender, EventArgs e)
        {
            Utils.LogMethodName("");
            Close();
            Process.Start("http://" + linkLabelWeb.Text);
        }

        /// <summary>
        /// Builds the mailto address from SupportEmail, not from the link text.
        /// </summary>
        private void linkLabelEMail_Click(object sender, EventArgs e)
        {
            Utils.LogMethodName("");
            Close();
            Process.Start("mailto:" + SupportEmail);
        }


        private void buttonOK_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Widens the form to 600 while the right-anchored debug label is shown so that it has
        /// room. 420 matches the form's minimum width.
        /// </summary>
        private void checkBoxDebugInfo_CheckedChanged(object sender, EventArgs e)
        {
            labelDebug.Visible = (sender as CheckBox).Checked;
            if ((sender as CheckBox).Checked)
            {
                Width = 600;
            }
            else
            {
                Width = 420;
            }
            Refresh();
        }

        /// <summary>
        /// This debug toggle and the next one show or hide each view on their own, whatever the
        /// load result was.
        /// </summary>
        private void checkBoxViewOffline_CheckedChanged(object sender, EventArgs e)
        {
            panelOffline.Visible = (sender as CheckBox).Checked;
        }

        private void checkBoxViewOnline_CheckedChanged(object sender, EventArgs e)
        {
            webView.Visible = (sender as CheckBox).Checked;
        }

        private void labelRelease_Click(object sender, EventArgs e)
        {
        }

        private void webView_Click(object sender, EventArgs e)
        {
            Utils.LogMethodName("");
            Close();
        }

        /// <summary>
        /// Opens the advanced settings dialog modally, passing false. The button is visible only in
        /// debug mode.
        /// </summary>
        private void ButtonAdvancedSettings_Click(object sender, EventArgs e)
        {
            AdvancedSettingsForm set = new AdvancedSettingsForm(false);
            set.ShowDialog();
        }
    }
}
