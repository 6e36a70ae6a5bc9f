/*
 * Supplies Outlook's ribbon XML and the callbacks for a toggle button and a dialog launcher, in
 * both explorer and appointment inspector windows. GetCustomUI picks the XML by ribbon ID.
 * Ribbon_Load keeps the IRibbonUI and subscribes to gateway health changes and global active-state
 * changes, and both of these invalidate the ribbon. The image and label callbacks show one of
 * three states from a cached per-window flag: active, inactive, or error when the gateway is
 * unhealthy. The click handler creates, hides or recreates the OlevManager for the selected or
 * opened appointment. The most recently constructed instance is kept in the static Instance, so
 * that other code can request refreshes.
 */
using Microsoft.Office.Interop.Outlook;
using Serilog;
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using WelriBex.Properties;
using WelriBex.UI;
using WelriBexShared;
using Office = Microsoft.Office.Core;

namespace WelriBex
{
    /// <summary>
    /// Office calls the ribbon callbacks through COM, so the class must be visible to COM.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public class RibbonWelriBex : Office.IRibbonExtensibility
    {
        /// <summary>
        /// Set in Ribbon_Load and null until then, which is why UpdateRibbon_IsActiveChanged calls
        /// Invalidate through ?.
        /// </summary>
        private Office.IRibbonUI ribbon;
        public static RibbonWelriBex Instance;
        /// <summary>
        /// Cached active flag for the window held in _isActiveForWindow. Null forces a fresh lookup
        /// on the next image or label callback.
        /// </summary>
        public bool? _isActiveForThis = null;
        /// <summary>
        /// The control.Context object the cached flag was computed for, compared by reference.
        /// </summary>
        private object _isActiveForWindow = null;


        public RibbonWelriBex()
        {
            Instance = this;
        }


        #region IRibbonExtensibility Members

        public string GetCustomUI(string ribbonID)
        {
            string customUI = "";
            // Any other ribbon ID gets an empty string, which adds no custom UI to that window.
            if (ribbonID == "Microsoft.Outlook.Explorer")
                customUI = ResourceContainer.GetResourceString("RibbonExplorer.xml", typeof(RibbonWelriBex));
            else if (ribbonID == "Microsoft.Outlook.Appointment")
                customUI = ResourceContainer.GetResourceString("RibbonAppointment.xml", typeof(RibbonWelriBex));
            return customUI;
        }
        #endregion

        #region Ribbon Callbacks

        public void Ribbon_Load(Office.IRibbonUI ribbonUI)
        {
            ribbon = ribbonUI;
            // Both subscriptions end in UpdateRibbon_IsActiveChanged, which drops the cached flag
            // and invalidates the ribbon.
            Gateway.HealthChanged += Gateway_HealthChanged;
            AppSettingsClass.IsActiveChangedForAll += AppSettingsClass_IsActiveChangedForAll;
        }

        public void Ribbon_LoadImage(Office.IRibbonUI ribbonUI)
        {
            Utils.LogMethodName("");
        }
        #endregion

        #region Callbacks

        public Bitmap ButtonT_GetImage(Office.IRibbonControl control)
        {
            Bitmap ret = null;
            // The active state is looked up lazily and cached for the window that asked, until
            // UpdateRibbon_IsActiveChanged clears it or another window asks. The image and label
            // callbacks share this one cache.
            if (_isActiveForThis == null || _isActiveForWindow != control.Context)
                (_isActiveForThis, _isActiveForWindow) = (IsWelriBexActiveForCurrentAppointment(control), control.Context);
            // Gateway health comes first: an unhealthy gateway shows the error image whatever the
            // active flag says.
            if (Gateway.IsHealthy)
                if (_isActiveForThis.Value)
                    ret = ResourceContainer.Instance.ImageActive;
                else
                    ret = ResourceContainer.Instance.ImageInactive;
            else
                ret = ResourceContainer.Instance.ImageError;
            return ret;
        }

        public string ButtonT_GetLabel(Office.IRibbonControl control)
        {
            if (_isActiveForThis == null || _isActiveForWindow != control.Context)
                (_isActiveForThis, _isActiveForWindow) = (IsWelriBexActiveForCurrentAppointment(control), control.Context);
            if (Gateway.IsHealthy)
                if (_isActiveForThis.Value)
                    return Strings.Active;
                else
                    return Strings.Inactive;
            else
                return Strings.NoCon;
        }


        public void ButtonT_Click(Office.IRibbonControl control)
        {
            Utils.LogMethodName("");
            try
            {
                if (AppSettingsClass.IsDebug)
                {
                    // In debug mode every click first refreshes the appointment timers.
                    TimerManager.RefreshAppointments();
                    TimerManager.RefreshRecurringAppointments();
                }

                // Until the gateway is activated, a click only opens the settings dialog with true
                // passed to it and then returns.
                if (!Gateway.IsActivated)
                {
                    using (AdvancedSettingsForm gatewayApiKeyForm = new AdvancedSettingsForm(true))
                        gatewayApiKeyForm.ShowDialog();
                    return;
                }
                if (control.Context is Explorer explorer)
                {
                    AppointmentItem ai = explorer.Selection.GetAppointmentItem();
                    OlevManager mgr = OlevManager.GetOlev(ai, explorer);
                    // There are three cases. With no manager yet, one is created. An initialized
                    // manager is hidden with ChangeVisibility(false) and the cached flag is
                    // dropped. A manager not yet initialized is released and created again for the
                    // same window and item.
                    if (mgr == null) OlevManager.AddOlev(explorer, ai);
                    else if (mgr.IsInitialized)
                    {
                        mgr.ChangeVisibility(false);
                        RibbonWelriBex.Instance?.UpdateRibbon_IsActiveChanged();
                    }                    
                    else
                    {
                        mgr.ReleaseOlev();
                        OlevManager.AddOlev(explorer, ai);
                    }
                }
                else if (control.Context is Inspector inspector)
                {
                    AppointmentItem ai = inspector.CurrentItem.GetAppointmentItem();
                    OlevManager mgr = OlevManager.GetOlev(ai, inspector);
                    // Inspectors create a manager when none exists; otherwise they pass null to
                    // ChangeVisibility rather than false.
                    if (mgr == null) OlevManager.AddOlev(inspector, ai);
                    else
                    {
                        mgr.ChangeVisibility(null);
                        RibbonWelriBex.Instance?.UpdateRibbon_IsActiveChanged();
                    }                    
                }
            }
            catch (System.Exception ex)
            {
                Log.Warning(ex, "System.Exception ButtonT_Click");
            }

        }

        public void DialogLauncher_Click(Office.IRibbonControl control)
        {
            Utils.LogMethodName("");
            // Opens the dialog on the Default page and disposes of it when it closes.
            using (DialogLauncherForm dialogLauncherForm = new DialogLauncherForm(DialogLauncherFormPage.Default))
                dialogLauncherForm.ShowDialog();
        }


        #endregion

        private void Gateway_HealthChanged(object sender, System.EventArgs e)
        {
            Utils.LogMethodName("");
            UpdateRibbon_IsActiveChanged();
        }

        private void AppSettingsClass_IsActiveChangedForAll(object sender, System.EventArgs e)
        {
            Utils.LogMethodName("");
            UpdateRibbon_IsActiveChanged();
        }

        /// <summary>
        /// Clears the cached flag unless the caller passes triggeredByControl, then calls
        /// Invalidate so that Office queries every get callback again.
        /// </summary>
        internal void UpdateRibbon_IsActiveChanged(bool triggeredByControl = false)
        {
            Utils.LogMethodName("");
            if (!triggeredByControl)
                _isActiveForThis = null;
            ribbon?.Invalidate();
        }


        /// <summary>
        /// A manager with a loaded model decides the result. Otherwise the flag is read from the
        /// appointment's event data when CanAccessProperty allows it. An exception, or neither case
        /// applying, yields false. The appointment COM object is released in the finally block on
        /// every path.
        /// </summary>
        private bool IsWelriBexActiveForCurrentAppointment(Office.IRibbonControl control)
        {
            AppointmentItem ai = null;
            try
            {
                OlevManager mgr = null;
                if (control.Context is Explorer explorer)
                {
                    ai = explorer.Selection.GetAppointmentItem();
                    mgr = OlevManager.GetOlev(ai, explorer);
                }
                else if (control.Context is Inspector inspector)
                {
                    ai = inspector.CurrentItem.GetAppointmentItem();
                    mgr = OlevManager.GetOlev(ai, inspector);
                }

                if (mgr?.Model != null)
                {
                    return mgr.Model.mEvent.welribex_activated;
                }
                else if (ai.CanAccessProperty())
                {
                    return ai.GetEvent( )?.welribex_activated??false;
                }
            }
            catch (System.Exception ex)
            {
                Log.Warning(ex, "System.Exception IsWelriBexActiveForCurrentAppointment");
            }
            finally
            {
                ai.ReleaseComObject();
            }

            return false;
        }

        [Obsolete]
        private static string GetResourceText(string resourceName)
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            string[] resourceNames = asm.GetManifestResourceNames();
            for (int i = 0; i < resourceNames.Length; ++i)
            {
                if (string.Compare(resourceName, resourceNames[i], StringComparison.OrdinalIgnoreCase) == 0)
                {
                    using (StreamReader resourceReader = new StreamReader(asm.GetManifestResourceStream(resourceNames[i])))
                    {
                        if (resourceReader != null)
                        {
                            return resourceReader.ReadToEnd();
                        }
                    }
                }
            }
            return null;
        }
    }
}
