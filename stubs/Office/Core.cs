// Stand-in for Office's shared object model (Microsoft.Office.Core): the ribbon interfaces and the
// language settings that the add-in calls. No Office is needed; the host program drives them.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Core
{
	public enum MsoAppLanguageID
	{
		msoLanguageIDInstall = 1,
		msoLanguageIDUI = 2,
		msoLanguageIDHelp = 3,
	}

	[Guid("000C0396-0000-0000-C000-000000000046")]
	public interface IRibbonExtensibility
	{
		string GetCustomUI(string RibbonID);
	}

	public interface IRibbonUI
	{
		void Invalidate();
	}

	public interface IRibbonControl
	{
		string Id { get; }
		object Context { get; }
		string Tag { get; }
	}

	/// <summary>Office reads it as get_LanguageID(x) and, through COM, as LanguageID[x].</summary>
	public class LanguageSettings
	{
		public Dictionary<MsoAppLanguageID, int> LanguageID { get; } = new Dictionary<MsoAppLanguageID, int>
		{
			[MsoAppLanguageID.msoLanguageIDInstall] = 1033,
			[MsoAppLanguageID.msoLanguageIDUI] = 1033,
			[MsoAppLanguageID.msoLanguageIDHelp] = 1033,
		};

		public int get_LanguageID(MsoAppLanguageID id) => LanguageID[id];
	}
}
