/*
 * Loads embedded resources by file name: images from this assembly for the add-in's icons, and
 * text from whichever assembly holds a given type. Open takes the first resource whose name ends
 * in "." plus the file name, ignoring case, and gives null when none matches.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;

namespace WelriBexShared
{
	/// <summary>The images and texts embedded in the add-in's assemblies.</summary>
	public class ResourceContainer
	{
		public static ResourceContainer Instance { get; } = new ResourceContainer();

		public Bitmap ImageActive { get; } = GetResourceBitmap("Active.png");
		public Bitmap ImageInactive { get; } = GetResourceBitmap("Inactive.png");
		public Bitmap ImageError { get; } = GetResourceBitmap("Error.png");
		public Bitmap ImageSettings { get; } = GetResourceBitmap("Settings.png");

		public static Bitmap GetResourceBitmap(string name)
		{
			using (var stream = Open(typeof(ResourceContainer).Assembly, name))
				return stream == null ? null : new Bitmap(stream);
		}

		/// <summary>The text of the resource whose name ends with this file name, in the type's assembly.</summary>
		public static string GetResourceString(string name, Type type)
		{
			using (var stream = Open(type.Assembly, name))
			using (var reader = stream == null ? null : new StreamReader(stream))
				return reader?.ReadToEnd() ?? "";
		}

		private static Stream Open(Assembly assembly, string name)
		{
			// "Active.png" matches a name such as "WelriBexShared.Resources.Active.png"; the
			// leading "." keeps "XActive.png" from matching.
			var resource = assembly.GetManifestResourceNames().FirstOrDefault(x => x.EndsWith("." + name, StringComparison.OrdinalIgnoreCase));
			return resource == null ? null : assembly.GetManifestResourceStream(resource);
		}
	}
}
