/*
 * Exercises the setup custom action's InstallerClass against the current user's registry hive.
 * Each test seeds registry values or a target directory, builds an InstallContext from key=value
 * strings, calls Install, Commit, Uninstall or Rollback, and then reads the hive back. All tests
 * share the real HKCU keys and the per-user log path. The assembly-wide attribute turns off
 * parallel runs, so one test's key deletion cannot race another test's assertions.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Text;
using Microsoft.Win32;
using SetupCustomAction;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelriBex.Tests
{
	public class InstallerClassTests
	{
		/// <summary>
		/// Settings key that Install writes and that Uninstall and Rollback delete as a whole tree.
		/// </summary>
		const string Settings = @"SOFTWARE\Weldevo\WelriBex";
		/// <summary>
		/// Ends in a backslash so subkey names such as DisabledItems can be appended directly.
		/// </summary>
		const string Resiliency = @"SOFTWARE\Microsoft\Office\16.0\Outlook\Resiliency\";
		const string LoadTimes = @"SOFTWARE\Microsoft\Office\16.0\Outlook\AddInLoadTimes";

		// Windows Installer hands the custom action its CustomActionData as parsed parameters
		// (Mono's own command-line parser keeps the slash and lowercases the values).
		static InstallContext ContextOf(params string[] pairs)
		{
			var context = new InstallContext();
			foreach (string pair in pairs)
				context.Parameters[pair.Split('=')[0]] = pair.Substring(pair.IndexOf('=') + 1);
			return context;
		}

		static object Value(string key, string name)
		{
			// Null when either the key or the value is missing, which the tests use to prove
			// deletion.
			using (var k = Registry.CurrentUser.OpenSubKey(key))
				return k?.GetValue(name);
		}

		static void Set(string key, string name, object value, RegistryValueKind kind)
		{
			using (var k = Registry.CurrentUser.CreateSubKey(key))
				k.SetValue(name, value, kind);
		}

		static string LogFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelriBex", "Logs", "installed.txt");

		[Fact]
		public void Install_WritesSettingsAndClearsOutlookResiliencyLists()
		{
			// Seeds one entry in each Outlook resiliency list. Only the entries that refer to this
			// add-in should vanish, while the unrelated b2 item survives.
			Set(Resiliency + "CrashingAddinList", "WelriBex", 1, RegistryValueKind.DWord);
			// Stored as UTF-16 bytes holding a DLL path. The value names a1 and b2 say nothing
			// about the add-in, so deleting a1 while keeping b2 shows the match is made on the
			// decoded content.
			Set(Resiliency + "DisabledItems", "a1", Encoding.Unicode.GetBytes(@"C:\Program Files\Weldevo\WelriBex\WelriBex.dll"), RegistryValueKind.Binary);
			Set(Resiliency + "DisabledItems", "b2", Encoding.Unicode.GetBytes("Other AddIn"), RegistryValueKind.Binary);
			Set(LoadTimes, "WelriBex Outlook AddIn", new byte[] { 1 }, RegistryValueKind.Binary);
			var context = ContextOf("ACTIVATIONCODE=CODE-1", "targetDir=" + Path.GetTempPath());

			new InstallerClass(context).Install(new Hashtable());

			Assert.True(DateTime.TryParse((string)Value(Settings, "InstalledDateTime"), out _));
			Assert.Equal(1, Value(Resiliency + "DoNotDisableAddinList", "WelriBex"));
			Assert.Null(Value(Resiliency + "CrashingAddinList", "WelriBex"));
			Assert.Null(Value(Resiliency + "DisabledItems", "a1"));
			Assert.NotNull(Value(Resiliency + "DisabledItems", "b2"));
			Assert.Null(Value(LoadTimes, "WelriBex Outlook AddIn"));
			// Install leaves the activation code it was given in the context unchanged.
			Assert.Equal("CODE-1", context.Parameters["ACTIVATIONCODE"]);
			Assert.False(File.Exists(LogFile));
		}

		[Theory]
		[InlineData(new object[] { new string[0] })]
		[InlineData(new object[] { new[] { "ACTIVATIONCODE=" } })]
		public void Install_WithoutActivationCode_LeavesItEmpty(string[] args)
		{
			var context = ContextOf(args);
			// Deleting the settings tree first proves Install recreates it even without a code.
			// The false argument makes the delete a no-op when the key is absent.
			Registry.CurrentUser.DeleteSubKeyTree(Settings, false);

			new InstallerClass(context).Install(new Hashtable());

			// A missing parameter and an empty one both end as an empty string, so Install adds
			// the key when it is absent.
			Assert.Equal("", context.Parameters["ACTIVATIONCODE"]);
			Assert.NotNull(Value(Settings, "InstalledDateTime"));
		}

		[Fact]
		public void Install_Commit_Uninstall_WithoutContext_AsMonoInstallUtil()
		{
			Registry.CurrentUser.DeleteSubKeyTree(Resiliency + "DoNotDisableAddinList", false);
			// Built with no context, so Install, Commit and Uninstall must cope without parameters
			// such as targetDir.
			var installer = new InstallerClass();
			var state = new Hashtable();

			installer.Install(state);
			installer.Commit(state);
			Assert.Equal(1, Value(Resiliency + "DoNotDisableAddinList", "WelriBex"));
			Assert.NotNull(Value(Settings, "InstalledDateTime"));

			installer.Uninstall(state);
			// Uninstall removes the whole settings key, not only the values it wrote.
			Assert.Null(Registry.CurrentUser.OpenSubKey(Settings));
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void UninstallAndRollback_RemoveSettingsAndInstalledFiles(bool rollback)
		{
			// Unique per run so the two theory cases never collide. The subfolders and file check
			// that the whole tree is removed, not only an empty directory.
			string dir = Path.Combine(Path.GetTempPath(), "WelriBexTarget" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Path.Combine(dir, "de"));
			Directory.CreateDirectory(Path.Combine(dir, "en"));
			File.WriteAllText(Path.Combine(dir, "appsettings.json"), "{}");
			Set(Settings, "ApiKey", "key", RegistryValueKind.String);
			Set(Settings, "LeadTimeDefault", 15, RegistryValueKind.DWord);
			var installer = new InstallerClass(ContextOf("targetDir=" + dir));

			// Rollback and Uninstall must reach the same end state.
			if (rollback)
				installer.Rollback(new Hashtable());
			else
				installer.Uninstall(new Hashtable());

			Assert.Null(Registry.CurrentUser.OpenSubKey(Settings));
			Assert.False(Directory.Exists(dir));
		}
	}
}
