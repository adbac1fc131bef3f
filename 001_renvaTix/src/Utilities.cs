using System.IO;

namespace renvaTix
{
	public class Utilities
	{
		/// <summary>
		/// Copies the files and subfolders of sFrom into sTo, replacing files that are there.
		/// </summary>
		public static void CopyDirectory(string sFrom, string sTo)
		{
			Directory.CreateDirectory(sTo);
			foreach (string sFile in Directory.GetFiles(sFrom))
				File.Copy(sFile, System.IO.Path.Combine(sTo, System.IO.Path.GetFileName(sFile)), true);
			foreach (string sDir in Directory.GetDirectories(sFrom))
				CopyDirectory(sDir, System.IO.Path.Combine(sTo, System.IO.Path.GetFileName(sDir)));
		}
	}
}
