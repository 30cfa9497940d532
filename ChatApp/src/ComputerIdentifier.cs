/*
 * Derives a stable identifier for this machine from hardware data read through WMI: the processor
 * id, the system product UUID, the baseboard serial and the BIOS serial. Any value that can't be
 * read is replaced by a fixed marker. The four values are joined and hashed with SHA-256 into
 * URL-safe Base64, so the raw serials are not returned. Each reader catches its own errors, so a
 * failing query only replaces its own component. If assembly still throws, the machine name is
 * hashed instead.
 */
using System;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace ChatApp
{
    public static class ComputerIdentifier
    {
        /// <summary>
        /// Generates a hardware-based unique identifier for this computer.
        /// Uses WMI calls to get CPU ID, system UUID, motherboard serial, and BIOS serial.
        /// </summary>
        public static string GetUniqueComputerId()
        {
            try
            {
                string[] components = new string[]
                {
                    GetProcessorId()     ?? "UNKNOWN_CPU",
                    GetSystemUuid()      ?? "UNKNOWN_UUID",
                    GetMotherboardSerial() ?? "UNKNOWN_MB",
                    GetBiosSerial()      ?? "UNKNOWN_BIOS"
                };

                // With no usable baseboard serial, the input reads like cpu|uuid|UNKNOWN_MB|bios.
                // Changing the order, the separator or the markers changes every resulting id.
                string combined = string.Join("|", components);
                return CreateSha256Hash(combined);
            }
            catch
            {
                string fallback = "FALLBACK_" + Environment.MachineName;
                return CreateSha256Hash(fallback);
            }
        }

        /// <summary>
        /// Returns the first processor's id without filtering and ignores any further rows; no rows
        /// or an exception give null.
        /// </summary>
        private static string GetProcessorId()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT ProcessorID FROM Win32_Processor"))
                {
                    foreach (ManagementBaseObject obj in searcher.Get())
                    {
                        using (obj)
                        {
                            // The "as" cast yields null for a missing or non-string property, so
                            // the caller substitutes its marker.
                            return obj["ProcessorID"] as string;
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        private static string GetSystemUuid()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct"))
                {
                    foreach (ManagementBaseObject obj in searcher.Get())
                    {
                        using (obj)
                        {
                            return obj["UUID"] as string;
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Unlike the processor and UUID readers, this scans every baseboard row and returns the
        /// first serial that passes IsRealSerial.
        /// </summary>
        private static string GetMotherboardSerial()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard"))
                {
                    foreach (ManagementBaseObject obj in searcher.Get())
                    {
                        using (obj)
                        {
                            string serial = obj["SerialNumber"] as string;
                            if (IsRealSerial(serial)) return serial;
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        private static string GetBiosSerial()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS"))
                {
                    foreach (ManagementBaseObject obj in searcher.Get())
                    {
                        using (obj)
                        {
                            string serial = obj["SerialNumber"] as string;
                            if (IsRealSerial(serial)) return serial;
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Blank values and two placeholder texts, compared case-insensitively, are rejected so
        /// they count as unknown instead of being hashed as if they were distinct.
        /// </summary>
        private static bool IsRealSerial(string serial)
            => !string.IsNullOrWhiteSpace(serial)
            && !serial.Equals("To Be Filled By O.E.M.", StringComparison.OrdinalIgnoreCase)
            && !serial.Equals("Not Specified", StringComparison.OrdinalIgnoreCase);

        private static string CreateSha256Hash(string input)
        {
            using (var sha = SHA256.Create())
            {
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(input ?? ""));
                // A 32-byte hash encodes to 44 Base64 characters with one '=' pad. Swapping + and
                // / for - and _ and trimming the pad leaves 43 URL- and filename-safe characters.
                return Convert.ToBase64String(bytes).Replace("+", "-").Replace("/", "_").TrimEnd('=');
            }
        }
    }
}
