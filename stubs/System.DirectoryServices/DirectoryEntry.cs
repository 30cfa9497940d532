// Stand-in for System.DirectoryServices on Linux runs, where Mono's throws: it answers the WinNT
// computer entry ("WinNT://<machine>,computer") with this machine's local login accounts, read
// from /etc/passwd (a login shell and uid >= 1000). Used only where the host is not Windows.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.DirectoryServices
{
    public class DirectoryEntry : IDisposable
    {
        private readonly string _path;

        public DirectoryEntry(string path) : this(path, null, null) { }

        private DirectoryEntry(string path, string name, string schemaClassName)
        {
            _path = path;
            Name = name ?? path;
            SchemaClassName = schemaClassName ?? "Computer";
        }

        public string Name { get; }
        public string SchemaClassName { get; }

        public DirectoryEntries Children
        {
            get
            {
                if (!_path.StartsWith("WinNT://", StringComparison.OrdinalIgnoreCase) || !_path.EndsWith(",computer", StringComparison.OrdinalIgnoreCase))
                    throw new NotSupportedException("Only the WinNT computer entry is answered here: " + _path);
                var users = File.ReadAllLines("/etc/passwd")
                    .Select(line => line.Split(':'))
                    .Where(f => f.Length > 6 && int.TryParse(f[2], out int uid) && uid >= 1000 && uid < 65534
                        && !f[6].EndsWith("nologin") && !f[6].EndsWith("false"))
                    .Select(f => new DirectoryEntry(_path.Substring(0, _path.Length - ",computer".Length) + "/" + f[0], f[0], "User"));
                return new DirectoryEntries(users.ToList());
            }
        }

        public void Dispose() { }
    }

    public class DirectoryEntries : IEnumerable
    {
        private readonly List<DirectoryEntry> _entries;
        internal DirectoryEntries(List<DirectoryEntry> entries) { _entries = entries; }
        public IEnumerator GetEnumerator() => _entries.GetEnumerator();
    }
}
