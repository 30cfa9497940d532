/*
 * Picks the device id from the first source that yields one. It tries a device_id field in a
 * per-user config file under LocalApplicationData, then the same field in a machine-wide file,
 * then the WMI hardware identifier. The out parameter reports which source won, as a file path or
 * a label. If every source fails, the id is empty and the source is "unavailable".
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace ChatApp
{
    public static class DeviceIdResolver
    {
        public static string Resolve(out string source)
        {
            string id;

            string localData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string proxyPath = Path.Combine(localData, "eltaBex", "proxy_config.json");
            id = ReadDeviceIdField(proxyPath);
            if (!string.IsNullOrWhiteSpace(id))
            {
                source = proxyPath;
                return id;
            }

            string globalPath = @"C:\ProgramData\3Eyes\device_id.json";
            id = ReadDeviceIdField(globalPath);
            if (!string.IsNullOrWhiteSpace(id))
            {
                source = globalPath;
                return id;
            }

            // Fallback: WMI hardware ID
            try
            {
                // GetUniqueComputerId catches internally as well; this try guards anything that
                // still escapes, so Resolve itself does not throw.
                id = ComputerIdentifier.GetUniqueComputerId();
                if (!string.IsNullOrWhiteSpace(id))
                {
                    source = "ComputerIdentifier (WMI)";
                    return id;
                }
            }
            catch { }

            source = "unavailable";
            return string.Empty;
        }

        /// <summary>
        /// A missing, empty or unparsable file, a non-object root or a blank field gives null so
        /// Resolve moves on to the next source; a found value is trimmed.
        /// </summary>
        private static string ReadDeviceIdField(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                string raw = File.ReadAllText(path);
                if (string.IsNullOrWhiteSpace(raw)) return null;
                JToken root = JToken.Parse(raw);
                string id = root["device_id"]?.ToString();
                if (string.IsNullOrWhiteSpace(id)) return null;
                // Skip placeholder defaults like "device001".
                if (string.Equals(id.Trim(), "device001", StringComparison.OrdinalIgnoreCase)) return null;
                return id.Trim();
            }
            catch
            {
                return null;
            }
        }
    }
}
