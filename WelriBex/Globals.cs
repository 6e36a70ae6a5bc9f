namespace WelriBex
{
	/// <summary>What VSTO generates for an add-in: its instance, the factory and the ribbon collection.</summary>
	internal sealed partial class Globals
	{
		private static ThisRibbonCollection _ribbons;

		private Globals()
		{
		}

		internal static ThisAddIn ThisAddIn { get; set; }

		internal static Microsoft.Office.Tools.Outlook.Factory Factory { get; set; }

		internal static ThisRibbonCollection Ribbons => _ribbons ??= new ThisRibbonCollection(Factory.GetRibbonFactory());
	}
}
