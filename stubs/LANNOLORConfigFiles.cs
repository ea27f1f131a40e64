// Stand-in for the product's LANNOLOR.DHIfl library, which can't be had here: only the installation root that the provider asks for.
using System;
using System.IO;

namespace LANNOLOR.DHIfl
{
	public static class LANNOLORConfigFiles
	{
		/// <summary>
		/// The folder named by LANNOLOR_INSTALLATION_ROOT, else the program's own folder, ending in a directory separator
		/// </summary>
		public static string GetInstallationRoot()
		{
			string root = Environment.GetEnvironmentVariable("LANNOLOR_INSTALLATION_ROOT");
			if (String.IsNullOrEmpty(root))
				root = AppContext.BaseDirectory;
			if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
				root += Path.DirectorySeparatorChar;
			return root;
		}
	}
}
