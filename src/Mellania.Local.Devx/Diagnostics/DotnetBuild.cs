/*
 * Finds when a .NET app was last built by locating its dll under the code path and reading its
 * last write time.
 */
namespace Mellania.Local.Devx.Diagnostics
{
    internal static class DotnetBuild
    {
        /// <summary>
        /// Searches recursively for appName.dll that has a bin ancestor, and also the framework
        /// folder when one is named. Sorting descending on a bool puts Debug matches first. Returns
        /// null when the folder is missing, no file matches, or the file is empty.
        /// </summary>
        internal static DateTime? GetLastBuildDateTime(string appName, string appRelativePath, string? frameworkName = null)
        {
            var directory = new DirectoryInfo(Path.Combine(Workstation.CodePath, appRelativePath));
            if (!directory.Exists)
            {
                return null;
            }
            
            //appName.Dll usually exists 1 in target path, but it's not always the case.
            //prefer the one under a Debug folder
            var fileInfo = directory.GetFiles($"{appName}.dll", SearchOption.AllDirectories)
                .Where(f => HasParentFolder(f, "bin"))
                .Where(f => frameworkName == null || HasParentFolder(f, frameworkName))
                .OrderByDescending(f => HasParentFolder(f, "Debug"))
                .FirstOrDefault();

            if (fileInfo is null || fileInfo.Length == 0)
            {
                return null;
            }

            return fileInfo.LastWriteTime;
        }

        /// <summary>
        /// Walks every ancestor up to the filesystem root, comparing names exactly and
        /// case-sensitively.
        /// </summary>
        private static bool HasParentFolder(FileInfo aFile, string directoryName)
        {
            var dir = aFile.Directory;
            while (dir != null)
            {
                if (dir.Name == directoryName)
                {
                    return true;
                }

                dir = dir.Parent;
            }
            return false;
        }
    }
}
