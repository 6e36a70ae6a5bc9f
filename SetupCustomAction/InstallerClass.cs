/*
 * Runs as the setup's installer custom action for the WelriBex Outlook add-in, with the installer
 * framework calling Install, Commit, Rollback and Uninstall. Install opens a per-user log file,
 * stamps the install time into the HKCU settings key, reads the ACTIVATIONCODE parameter, then
 * adjusts Outlook's Resiliency keys under HKCU so the add-in is kept enabled and cleared from the
 * crash, disabled and load-time lists, and finally closes and deletes the log. Rollback and
 * Uninstall both run CleanupInstall, which removes the add-in's registry keys and values and
 * deletes its files and folders. Nearly every step catches its own exceptions so one failure does
 * not stop the rest.
 */
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using System.Configuration.Install;
using System.Security.Permissions;
using System.Text;
using System.ComponentModel;

namespace SetupCustomAction
{
    [RunInstaller(true)]
    public partial class InstallerClass : Installer
    {
        /// <summary>
        /// Scratch buffer reused by each LogToFile call to hold the ASCII bytes of the latest
        /// message.
        /// </summary>
        private byte[] _arr;

        /// <summary>
        /// Per-user data folder, LocalApplicationData plus "WelriBex"; CreateLogFile puts its Logs
        /// subfolder and installed.txt here.
        /// </summary>
        private string _path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\" + "WelriBex";
        /// <summary>
        /// Path under HKEY_CURRENT_USER of the add-in's settings key, written by Install and
        /// emptied then deleted by CleanupInstall.
        /// </summary>
        private string _settingsRegistryKey = @"SOFTWARE\Weldevo\WelriBex";

        public InstallerClass()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Sets Context before InitializeComponent so that Install and CleanupInstall, which read
        /// Context.Parameters, see the caller's parameters.
        /// </summary>
        public InstallerClass(InstallContext context)
        {
            this.Context = context;
            InitializeComponent();
        }


        [SecurityPermissionAttribute(SecurityAction.Demand)]
        public override void Install(IDictionary state)
        {
            // A failure in the base installer is swallowed so the registry work below still runs.
            try
            {
                base.Install(state);
            }
            catch (Exception ex)
            {

            }

            string activationCode = "";


            // Opens _fs before any LogToFile call; if it cannot be opened, the messages below are
            // dropped.
            CreateLogFile();
            try
            {
                // InstalledDateTime
                RegistryKey key;
                // CreateSubKey opens the settings key or creates it along with its parents, so
                // this also works on a first install. The time is stored as text in the form
                // yyyy-MM-dd HH:mm, local time on a 24-hour clock.
                key = Registry.CurrentUser.CreateSubKey(_settingsRegistryKey, RegistryKeyPermissionCheck.ReadWriteSubTree);
                if (key != null)
                    key.SetValue("InstalledDateTime", DateTime.Now.ToString("yyyy-MM-dd HH:mm"), RegistryValueKind.String);
                key?.Close();

                // When the ACTIVATIONCODE parameter is present and non-empty it is kept and
                // logged; otherwise the parameter is set to an empty string.
                if (Context != null && Context.Parameters != null && !String.IsNullOrEmpty(Context.Parameters["ACTIVATIONCODE"]))
                {
                    activationCode = Context.Parameters["ACTIVATIONCODE"];
                    LogToFile("Context.Parameters[\"ACTIVATIONCODE\"] = " + activationCode);
                }
                else
                    Context.Parameters["ACTIVATIONCODE"] = "";
            }
            catch (Exception ex)
            {
                LogToFile(ex);
            }

            // Runs after the log file is open so its failures are recorded, and before _fs is
            // closed below.
            ResiliencyRegKeys();

            // Closed before the delete below so the file is no longer held open by this stream;
            // the log is therefore kept only for the duration of Install.
            if (_fs != null)
                _fs.Close();

            try
            {
                // delete the installed.txt file
                File.Delete(_path + "\\Logs\\installed.txt");
            }
            catch
            {

            }
        }

        /// <summary>
        /// After the base commit, removes the development settings file from the fixed Program
        /// Files folder if it is present; nothing here catches a failed delete, so it propagates
        /// out of Commit.
        /// </summary>
        public override void Commit(System.Collections.IDictionary state)
        {
            base.Commit(state);

            string configFilePath = @"C:\Program Files\Weldevo\WelriBex\appsettings.Development.json";
            if (File.Exists(configFilePath)) 
                File.Delete(configFilePath);
        }

        /// <summary>
        /// Rollback and Uninstall share one path: each ignores errors from the base class, then
        /// calls CleanupInstall, whose own errors are also ignored.
        /// </summary>
        public override void Rollback(IDictionary state)
        {
            try
            {
                base.Rollback(state);
            }
            catch
            {
            }

            try
            {
                CleanupInstall(state);
            }
            catch
            {
            }
        }

        public override void Uninstall(IDictionary state)
        {
            try
            {
                base.Uninstall(state);
            }
            catch
            {
            }

            try
            {
                CleanupInstall(state);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Creates the SOFTWARE\Weldevo and SOFTWARE\Weldevo\WelriBex keys under HKEY_CURRENT_USER
        /// one level at a time, logging each key it could not create, and logs the stored
        /// ActivationCode value; the "4" line marks progress in the log.
        /// </summary>
        private void WeldevoWelriBexRegKeys()
        {
            try
            {
                RegistryKey key;
                key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Weldevo", RegistryKeyPermissionCheck.ReadWriteSubTree);
                if (key == null)
                    LogToFile(@"Failed: key = Registry.CurrentUser.CreateSubKey(@""SOFTWARE\Weldevo"", RegistryKeyPermissionCheck.ReadWriteSubTree);");
                key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Weldevo\WelriBex", RegistryKeyPermissionCheck.ReadWriteSubTree);
                if (key == null)
                    LogToFile(@"Failed: key = Registry.CurrentUser.CreateSubKey(@""SOFTWARE\Weldevo\WelriBex"", RegistryKeyPermissionCheck.ReadWriteSubTree);");
                else
                {
                    // GetValue returns null when ActivationCode is absent, which string.Format
                    // writes as empty text.
                    var activationCodeFromRegistry = key.GetValue("ActivationCode");
                    LogToFile(string.Format("activationCodeFromRegistry: {0}", activationCodeFromRegistry));
                }
                LogToFile("4");
                key = Registry.CurrentUser.CreateSubKey(_settingsRegistryKey, RegistryKeyPermissionCheck.ReadWriteSubTree);
                if (key == null)
                    LogToFile(@"Failed: key = Registry.CurrentUser.CreateSubKey(_settingsRegistryKey, RegistryKeyPermissionCheck.ReadWriteSubTree);");
                key.Close();
            }
            catch(Exception ex)
            {
                LogToFile(ex);
            }
        }

        /// <summary>
        /// Works on four Outlook 16.0 Resiliency and load-time keys under HKEY_CURRENT_USER, each
        /// in its own try so a failure on one is logged and the next is still tried. CreateSubKey
        /// creates any of these keys that does not yet exist.
        /// </summary>
        private void ResiliencyRegKeys()
        {
            //SOFTWARE\Microsoft\Office\16.0\Outlook\Resiliency\DoNotDisableAddinList
            //Ensures that your VSTO add-in is not automatically disabled, 
            //preventing it from loading. Note that registry key must be set 
            //under HKEY_CURRENT_USER


            try
            {
                // A DWORD of 1 named WelriBex in DoNotDisableAddinList is the entry that tells
                // Outlook not to disable the add-in.
                RegistryKey key = Registry.CurrentUser.CreateSubKey(
                     @"SOFTWARE\Microsoft\Office\16.0\Outlook\Resiliency\DoNotDisableAddinList", RegistryKeyPermissionCheck.ReadWriteSubTree);

                if (key != null)
                {
                    key.SetValue("WelriBex", 1, RegistryValueKind.DWord);
                    key.Close();
                }
            }
            catch (Exception ex)
            {
                LogToFile(ex);
            }

            // SOFTWARE\Microsoft\Office\16.0\Outlook\Resiliency\CrashingAddinList

            // remove WelriBex from the list
            try
            {
                RegistryKey key = Registry.CurrentUser.CreateSubKey(
                     @"SOFTWARE\Microsoft\Office\16.0\Outlook\Resiliency\CrashingAddinList", RegistryKeyPermissionCheck.ReadWriteSubTree);

                if (key != null)
                {
                    // Both the short name and the long add-in name are removed; passing false
                    // means a missing value is not an error.
                    key.DeleteValue("WelriBex", false);
                    key.DeleteValue("WelriBex Outlook AddIn", false);
                    key.Close();
                }
                else 
                    LogToFile("CrashingAddinList, key == null");
            }
            catch (Exception ex)
            {
                LogToFile(ex.Message + "\nCrashingAddinList\n" + ex.StackTrace);
            }

            // SOFTWARE\Microsoft\Office\16.0\Outlook\Resiliency\DisabledItems
            try
            {
                RegistryKey key = Registry.CurrentUser.CreateSubKey(
                     @"SOFTWARE\Microsoft\Office\16.0\Outlook\Resiliency\DisabledItems", RegistryKeyPermissionCheck.ReadWriteSubTree);

                if (key != null)
                {
                    // GetValueNames returns an array taken before the loop, so deleting values
                    // inside it does not disturb the iteration.
                    foreach (string valueName in key.GetValueNames())
                    {
                        object value = key.GetValue(valueName);
                        if (value != null)
                        {
                            // Each DisabledItems value is read as a byte array of UTF-16 text; a
                            // value of another type makes the cast throw, which ends the whole
                            // loop through the catch below.
                            string description = System.Text.Encoding.Unicode.GetString((byte[])value);
                            if (!String.IsNullOrEmpty(description))
                            {
                                // The match ignores case, so any entry whose decoded text contains
                                // "welribex" is removed.
                                if (description.ToLower().Contains("welribex"))
                                    key.DeleteValue(valueName, false);
                            }
                        }
                    }
                    key.Close();
                }
                else
                    LogToFile("DisabledItems, key == null");
            }
            catch (Exception ex)
            {
                LogToFile(ex.Message + "\nDisabledItems\n" + ex.StackTrace);
            }

            // SOFTWARE\Microsoft\Office\16.0\Outlook\AddInLoadTimes
            try
            {
                // Clears the add-in's recorded load times under both names, in the same way as the
                // CrashingAddinList step.
                RegistryKey key = Registry.CurrentUser.CreateSubKey(
                    @"SOFTWARE\Microsoft\Office\16.0\Outlook\AddInLoadTimes", RegistryKeyPermissionCheck.ReadWriteSubTree);

                if (key != null)
                {
                    key.DeleteValue("WelriBex", false);
                    key.DeleteValue("WelriBex Outlook AddIn", false);
                    key.Close();
                }
            }
            catch (Exception ex)
            {
                LogToFile(ex.Message + "\nAddInLoadTimes\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Writes a separator line, each parameter key, another separator, each value, and a last
        /// separator; keys and values appear in two blocks in the same enumeration order, and an
        /// empty or null entry is written as "--".
        /// </summary>
        private void LogContextParameters()
        {
            try
            {
                // Log to file context parameters
                _fs?.Write(Encoding.ASCII.GetBytes("-----------\n"), 0, Encoding.ASCII.GetBytes("-----------\n").Length);

                foreach (string key in Context.Parameters.Keys)
                {
                    LogToFile(string.IsNullOrEmpty(key) ? "--" : key);
                }

                _fs?.Write(Encoding.ASCII.GetBytes("-----------\n"), 0, Encoding.ASCII.GetBytes("-----------\n").Length);


                foreach (string value in Context.Parameters.Values)
                {
                    LogToFile(string.IsNullOrEmpty(value) ? "--" : value);
                }

                _fs?.Write(Encoding.ASCII.GetBytes("-----------\n"), 0, Encoding.ASCII.GetBytes("-----------\n").Length);
            }
            catch
            {

            }
        }

        /// <summary>
        /// Runs from Rollback and Uninstall in a fixed order: the Outlook add-in registration key,
        /// the settings values, the settings key, the add-in's files, then its folders. Each stage
        /// has its own try, so a failure skips only that stage.
        /// </summary>
        public void CleanupInstall(System.Collections.IDictionary state)
        {
            try
            {
                // With false, a missing key is not an error; a key that still has subkeys makes
                // DeleteSubKey throw, which is ignored.
                Registry.CurrentUser.DeleteSubKey(@"SOFTWARE\Microsoft\Office\Outlook\Addins\WelriBex", false);
            }
            catch
            {
            }

            try
            {
                RegistryKey key;
                // CreateSubKey opens the key, or creates an empty one when it is absent, so the
                // value deletes below have a key to act on.
                key = Registry.CurrentUser.CreateSubKey(_settingsRegistryKey, RegistryKeyPermissionCheck.ReadWriteSubTree);
                if (key != null)
                {
                    // Each value is deleted with false, so a value the add-in never wrote is
                    // skipped silently.
                    key.DeleteValue("ActivationCode", false);
                    key.DeleteValue("ActivationCodeCurrent", false);
                    key.DeleteValue("ApiKey", false);
                    key.DeleteValue("AppointmentControlWidth", false); 
                    key.DeleteValue("CultureInfoName", false);
                    key.DeleteValue("ExcludedCalendar", false);
                    key.DeleteValue("ExcludedContact", false);
                    key.DeleteValue("InstalledDateTime", false);
                    key.DeleteValue("IsActiveForAll", false);
                    key.DeleteValue("IsAppointmentControlVisible", false);
                    key.DeleteValue("LatestVersionDisplayTime", false);
                    key.DeleteValue("LeadTimeDefault", false);
                    key.DeleteValue("RunonTimeDefault", false);

                    key.Close();
                }
            }
            catch (Exception ex)
            {
                LogToFile(ex.Message + "\nCleanupInstall\n" + ex.StackTrace);
            }

            try
            {
                // Deleted after its values are cleared, so those values are gone even when this
                // call fails, for instance because the key still has subkeys.
                Registry.CurrentUser.DeleteSubKey(_settingsRegistryKey, false);
            }
            catch
            {
            }

            try
            {
                string file;
                // Each name is removed from the installer's targetDir parameter, when one is
                // given, and from the fixed Program Files folder.
                List<string> delFileList = new List<string>() { "WelriBex.dll.manifest", "WelriBexIconActive.ico", "WelriBex.vsto", "appsettings.json", "ApiKey.txt", "WelriBex.dll.config", "Microsoft.Extensions.DependencyModel.dll", "Serilog.Enrichers.Thread.dll", "SetupCustomAction.dll", "System.Net.WebHeaderCollection.dll", "System.Runtime.Serialization.Xml.dll", "System.Threading.Timer.dll", "System.Xml.ReaderWriter.dll" , "SetupWelriBexOutlookAddin.msi" };
                delFileList.ForEach(x =>
                {
                    if (!String.IsNullOrEmpty(Context?.Parameters?["targetDir"]))
                    {
                        file = Path.Combine(Context.Parameters["targetDir"], x);
                        // A file that cannot be deleted, such as this loaded assembly, is left and the list goes on.
                        if (File.Exists(file)) try { File.Delete(file); } catch { }
                    }

                    // Tried for every name, whether or not targetDir is set.
                    file = Path.Combine(@"C:\Program Files\Weldevo\WelriBex\", x);
                    if (File.Exists(file)) try { File.Delete(file); } catch { }
                });
            }
            catch
            {
            }

            // The de and en subfolders are removed first, then targetDir itself with everything it
            // still holds; any failure ends this stage.
            try
            {
                // get Context.Parameters["targetDir"]

                var targetDir = Context.Parameters["targetDir"];
                if (Directory.Exists(targetDir + "\\de"))
                    Directory.Delete(targetDir + "\\de", true);
                if (Directory.Exists(targetDir + "\\en"))
                    Directory.Delete(targetDir + "\\en", true);
                if (Directory.Exists(targetDir))
                    Directory.Delete(targetDir, true);
            }
            catch { }
        }

        /// <summary>
        /// Creates the Logs folder if needed and opens installed.txt for writing, truncating any
        /// earlier content with FileMode.Create; on failure _fs stays as it was and logging writes
        /// nothing.
        /// </summary>
        private void CreateLogFile()
        {
            try
            {
                Directory.CreateDirectory(_path + "\\Logs");
                _fs = new FileStream(_path + "\\Logs\\installed.txt", FileMode.Create, FileAccess.Write);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Logs the exception's message followed by its stack trace on the next line.
        /// </summary>
        public void LogToFile(Exception ex)
        {
            LogToFile(ex.Message + "\n" + ex.StackTrace);
        }

        /// <summary>
        /// Each message becomes one line of ASCII text, so characters outside ASCII are written as
        /// '?'. Nothing is written when _fs is null, and any write error, such as one on a closed
        /// stream, is swallowed.
        /// </summary>
        public void LogToFile(string msg)
        {
            try
            {
                _arr = Encoding.ASCII.GetBytes(msg + "\n");
                _fs?.Write(_arr, 0, _arr.Length);
            }
            catch (Exception ex)
            {
            }
        }


    }
}

namespace SetupCustomAction
{
    partial class InstallerClass
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }

        /// <summary>
        /// Log stream shared by CreateLogFile, LogToFile, LogContextParameters and Install; it is
        /// null until CreateLogFile opens it.
        /// </summary>
        private FileStream _fs = null;

        #endregion
    }
}
