/*
 * Returns the last write time of rev-manifest.json in a folder under the code path, or null when
 * the folder or file is missing or empty.
 */
namespace Mellania.Local.Devx.Diagnostics
{
	internal static class JSBuild
	{
		internal static DateTime? GetRevManifestLastModifyDateTime(string appRelativePath)
		{
			string directoryPath = Path.Combine(Workstation.CodePath, appRelativePath);
			if (!Directory.Exists(directoryPath))
			{
				return null;
			}

			var fileInfo = new FileInfo(Path.Combine(directoryPath, "rev-manifest.json"));

			if (!fileInfo.Exists || fileInfo.Length == 0)
			{
				return null;
			}

			return fileInfo.LastWriteTime;
		}
	}
}
