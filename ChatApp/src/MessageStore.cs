/*
 * Persists the chat history as an indented JSON array in a file under LocalApplicationData,
 * creating the folder when the store is constructed. Load and Save share one lock per instance, so
 * a read never overlaps a write from the same store. Errors are absorbed: Load returns an empty
 * list and Save skips the write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace ChatApp
{
    public class MessageStore
    {
        private readonly string _path;
        private readonly object _ioLock = new object();

        public MessageStore()
        {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "eltaBex", "Chat");
            Directory.CreateDirectory(root);
            _path = Path.Combine(root, "messages.json");
        }

        public List<ChatMessage> Load()
        {
            lock (_ioLock)
            {
                try
                {
                    if (!File.Exists(_path)) return new List<ChatMessage>();
                    string raw = File.ReadAllText(_path);
                    if (string.IsNullOrWhiteSpace(raw)) return new List<ChatMessage>();
                    var list = JsonConvert.DeserializeObject<List<ChatMessage>>(raw);
                    return list ?? new List<ChatMessage>();
                }
                catch
                {
                    return new List<ChatMessage>();
                }
            }
        }

        public void Save(IEnumerable<ChatMessage> messages)
        {
            lock (_ioLock)
            {
                try
                {
                    // Server ids come first in ascending order, Id 0 is mapped to long.MaxValue so
                    // it goes last, and ties are broken by send time. For example, ids {7, 0, 3}
                    // are saved as 3, 7, 0.
                    var ordered = messages.OrderBy(m => m.Id == 0 ? long.MaxValue : m.Id).ThenBy(m => m.SentAtUtc).ToList();
                    string json = JsonConvert.SerializeObject(ordered, Formatting.Indented);
                    // Writing to a temp file first means a failure during the write leaves the
                    // previous file untouched rather than truncated.
                    string tmp = _path + ".tmp";
                    File.WriteAllText(tmp, json);
                    if (File.Exists(_path)) File.Delete(_path);
                    File.Move(tmp, _path);
                }
                catch
                {
                    // swallow — persistence is best-effort
                }
            }
        }

        /// <summary>
        /// Returns the largest Id, or 0 when the list is empty or holds only zero or negative ids.
        /// </summary>
        public long HighestId(IEnumerable<ChatMessage> messages)
        {
            long max = 0;
            foreach (var m in messages) if (m.Id > max) max = m.Id;
            return max;
        }
    }
}
