using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using JalviDexWebsite.Models;
using Newtonsoft.Json;
using NLog;

namespace JalviDexManager
{
    /// <summary>
    /// The list of child users that the tray agent and the service share: a JSON file in the
    /// common data folder (a bare file name is resolved there), watched so that each process hears
    /// what another saved.
    /// </summary>
    public class SharedUserManager : IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly string _filePath;
        private readonly FileSystemWatcher _watcher;
        private readonly SemaphoreSlim _fileLock = new SemaphoreSlim(1, 1);

        public event Action<List<User>> UsersUpdated;

        public SharedUserManager(string fileName)
        {
            _filePath = DataFolder.Resolve(fileName);
            _watcher = new FileSystemWatcher(Path.GetDirectoryName(_filePath), Path.GetFileName(_filePath))
            {
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size,
            };
            _watcher.Changed += OnFileChanged;
            _watcher.Created += OnFileChanged;
            _watcher.Renamed += OnFileChanged;
            _watcher.EnableRaisingEvents = true;
        }

        public async Task<bool> SaveUsersAsync(List<User> users)
        {
            await _fileLock.WaitAsync().ConfigureAwait(false);
            try
            {
                string temp = _filePath + ".tmp";
                File.WriteAllText(temp, JsonConvert.SerializeObject(users, Formatting.Indented));
                if (File.Exists(_filePath)) File.Delete(_filePath);
                File.Move(temp, _filePath);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error($"SharedUserManager: could not save {_filePath}: {ex.Message}");
                return false;
            }
            finally
            {
                _fileLock.Release();
            }
        }

        private void OnFileChanged(object sender, FileSystemEventArgs e)
        {
            // A writer may still hold the file: a few short retries.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    if (!File.Exists(_filePath)) return;
                    var users = JsonConvert.DeserializeObject<List<User>>(File.ReadAllText(_filePath));
                    if (users != null) UsersUpdated?.Invoke(users);
                    return;
                }
                catch (IOException) { Thread.Sleep(100); }
                catch (Exception ex)
                {
                    Logger.Warn($"SharedUserManager: could not read {_filePath}: {ex.Message}");
                    return;
                }
            }
        }

        public void Dispose()
        {
            _watcher.EnableRaisingEvents = false;
            _watcher.Dispose();
        }
    }

    /// <summary>The data folder that every JalviDex process reaches (ProgramData\eltaBex).</summary>
    internal static class DataFolder
    {
        public static string Resolve(string fileName)
        {
            string path = Path.IsPathRooted(fileName) ? fileName
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "eltaBex", fileName);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            return path;
        }
    }
}
