using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace JalviDexManager
{
    /// <summary>
    /// Child user name to id mappings of this device, kept as JSON in the common data folder.
    /// </summary>
    public class UserStorage
    {
        private readonly string _filePath;
        private readonly Dictionary<string, string> _users;

        public UserStorage(string fileName)
        {
            _filePath = DataFolder.Resolve(fileName);
            _users = File.Exists(_filePath)
                ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(_filePath)) ?? new Dictionary<string, string>()
                : new Dictionary<string, string>();
        }

        public void SetUser(string userId, string username) => _users[username] = userId;

        public void SaveToDisk() => File.WriteAllText(_filePath, JsonConvert.SerializeObject(_users, Formatting.Indented));

        public IEnumerable<KeyValuePair<string, string>> GetAllUsers() => _users;
    }
}
