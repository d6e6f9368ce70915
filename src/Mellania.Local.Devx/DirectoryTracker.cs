/*
 * Tells whether the files in a folder changed since a remembered content hash. It keeps
 * folder-to-hash pairs in a JSON file named after the context, inside a dot-prefixed app folder in
 * the user profile. The map loads on first use, or starts empty when the file is absent. Callers
 * check FilesHaveChangedAsync, record the returned TrackingId with SaveTrackingId, and call
 * SaveFolderStateAsync to write the map; nothing reaches disk until that last call.
 */
using Newtonsoft.Json;
using System.Collections.Concurrent;

namespace Mellania.Local.Devx
{
    internal class DirectoryTracker
    {
        internal static readonly string UserProfilePath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) ?? "";

        private readonly string _stateFilePath;
        private readonly Lazy<ConcurrentDictionary<string, string>> _dirDictionary;

        internal DirectoryTracker(string appName, string context)
        {
            _stateFilePath = Path.Combine(UserProfilePath, "." + appName, $"{context}.json");

            // Lazy delays reading the file until first access. ClearSavedState deletes only the
            // file, so a map that is already loaded keeps its entries and a later save writes them
            // back.
            _dirDictionary = new Lazy<ConcurrentDictionary<string, string>>(() =>
            {
                return File.Exists(_stateFilePath)
                       ? new ConcurrentDictionary<string, string>(JsonConvert
                           .DeserializeObject<KeyValuePair<string, string>[]>(File.ReadAllText(_stateFilePath)))
                       : new ConcurrentDictionary<string, string>();
            });
        }

        internal async Task<DirectoryTrackerResult> FilesHaveChangedAsync(string folderPath,
                                                                          string searchPattern,
                                                                          CancellationToken cancellationToken = default)
        {
            var hash = await new DirectoryInfo(folderPath)
                    .GetHashAsync(searchPattern, cancellationToken: cancellationToken);

            var key = GetKey(folderPath);
            // Changed is true for a folder never seen before or for one whose hash differs. The
            // new hash is returned but is not stored here.
            return new DirectoryTrackerResult
            {
                FolderPath = folderPath,
                Changed = !_dirDictionary.Value.ContainsKey(key)
                          || hash != _dirDictionary.Value[key],
                TrackingId = hash
            };
        }

        internal void SaveTrackingId(string folderPath, string trackingId)
        {
            var key = GetKey(folderPath);
            _dirDictionary.Value.AddOrUpdate(key, trackingId, (k, u) => trackingId);
        }

        internal void ClearSavedState()
        {
            File.Delete(_stateFilePath);
        }

        internal async Task SaveFolderStateAsync()
        {
            var file = new FileInfo(_stateFilePath);
            // Creates the per-app folder on the first save.
            if (!file.Directory!.Exists)
            {
                file.Directory!.Create();
            }

            // Written as an array of key/value pairs, the same shape the constructor's loader
            // reads back.
            var json = JsonConvert.SerializeObject(_dirDictionary.Value.AsEnumerable().ToArray());
            await using var fileWriter = new StreamWriter(_stateFilePath, false);

            await fileWriter.WriteAsync(json);
        }

        /// <summary>
        /// Keys are lowercased full paths, so relative and differently cased forms of one folder
        /// share one entry.
        /// </summary>
        private string GetKey(string folderPath)
        {
            return new DirectoryInfo(folderPath).FullName.ToLower();
        }
    }

    internal class DirectoryTrackerResult
    {
        public string? FolderPath { get; set; }

        public bool Changed { get; set; }

        public string? TrackingId { get; set; }
    }
}
