/*
 * Derives a machine identifier that stays the same across restarts. It reads the processor ID,
 * system UUID, baseboard serial and BIOS serial through WMI, joins them with pipes, and hashes the
 * result with SHA-256 into URL-safe base64. Each reader returns null instead of throwing, and the
 * caller puts a fixed marker in place of each null, so a missing value still gives a repeatable
 * ID. No result is cached: GetShortComputerId and GetComputerInfo call back into the full routine,
 * and every call queries WMI again.
 */
using System;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using NLog;

namespace QuadeDor
{
    /// <summary>
    /// Provides unique computer identification based on hardware characteristics
    /// that remain consistent across service restarts.
    /// </summary>
    public static class ComputerIdentifier
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Gets a unique computer identifier based on multiple hardware characteristics.
        /// This ID remains consistent across service restarts and system reboots.
        /// </summary>
        /// <returns>A unique string identifier for this computer</returns>
        public static string GetUniqueComputerId()
        {
            try
            {
                Logger.Debug("🖥️ COMPUTER ID: Generating unique computer identifier...");

                // Gather multiple hardware identifiers
                var processorId = GetProcessorId();
                Logger.Debug($"📊 Processor ID: {processorId ?? "NULL"}");

                var systemUuid = GetSystemUuid();
                Logger.Debug($"📊 System UUID: {systemUuid ?? "NULL"}");

                var motherboardSerial = GetMotherboardSerial();
                Logger.Debug($"📊 Motherboard Serial: {motherboardSerial ?? "NULL"}");

                var biosSerial = GetBiosSerial();
                Logger.Debug($"📊 BIOS Serial: {biosSerial ?? "NULL"}");

                // Combine identifiers for uniqueness
                var combinedId = $"{processorId ?? "UNKNOWN_CPU"}|{systemUuid ?? "UNKNOWN_UUID"}|{motherboardSerial ?? "UNKNOWN_MB"}|{biosSerial ?? "UNKNOWN_BIOS"}";
                // All four slots are always filled, with a marker standing in for a null, so the
                // field order never shifts. For example, a board with no usable serial gives
                // "CPUID|UUID|UNKNOWN_MB|BIOSSERIAL", and the same hardware keeps giving that
                // exact string.
                Logger.Debug($"📊 Combined ID: {combinedId}");

                // Create a consistent hash
                var hash = CreateSha256Hash(combinedId);
                Logger.Info($"✅ COMPUTER ID: Generated unique computer identifier: {hash}");

                return hash;
            }
            catch (Exception ex)
            {
                Logger.Error($"❌ COMPUTER ID ERROR: Failed to generate computer identifier: {ex.Message}");
                Logger.Error($"Stack trace: {ex.StackTrace}");

                // Fallback to machine name + tick count if hardware detection fails
                var fallbackId = $"FALLBACK_{Environment.MachineName}_{Environment.TickCount}";
                // The readers and the hasher catch their own errors, so only an exception from
                // elsewhere in the try reaches this branch. Environment.TickCount is milliseconds
                // since boot, so this fallback ID differs from call to call and is not stable.
                Logger.Warn($"⚠️ COMPUTER ID FALLBACK: Using fallback identifier: {fallbackId}");
                // The fallback is hashed the same way, so it has the same 43-character format as a
                // normal ID.
                return CreateSha256Hash(fallbackId);
            }
        }

        /// <summary>
        /// Returns ProcessorID from the first Win32_Processor row WMI yields, so on a multi-socket
        /// machine only one processor counts. Returns null when there is no row, the value is not a
        /// string, or the query throws.
        /// </summary>
        private static string GetProcessorId()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("Select ProcessorID From Win32_processor"))
                using (var results = searcher.Get())
                {
                    foreach (ManagementObject obj in results)
                    {
                        // The return inside this using still disposes the ManagementObject before
                        // the method exits.
                        using (obj)
                        {
                            return obj["ProcessorID"] as string;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn($"⚠️ Failed to get Processor ID: {ex.Message}");
            }
            return null;
        }

        /// <summary>
        /// Takes UUID from the first Win32_ComputerSystemProduct row as is. Unlike the serial
        /// readers, it does no placeholder filtering. Returns null when there is no row or on
        /// error.
        /// </summary>
        private static string GetSystemUuid()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct"))
                using (var results = searcher.Get())
                {
                    foreach (ManagementObject obj in results)
                    {
                        using (obj)
                        {
                            return obj["UUID"] as string;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn($"⚠️ Failed to get System UUID: {ex.Message}");
            }
            return null;
        }

        /// <summary>
        /// Scans every Win32_BaseBoard row and returns the first serial that is not blank and
        /// matches neither placeholder string, compared case-insensitively. A rejected row lets the
        /// loop move to the next one. If every row is rejected, the result is null, which becomes
        /// UNKNOWN_MB.
        /// </summary>
        private static string GetMotherboardSerial()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard"))
                using (var results = searcher.Get())
                {
                    foreach (ManagementObject obj in results)
                    {
                        using (obj)
                        {
                            string serial = obj["SerialNumber"] as string;
                            // Filter out common placeholder values
                            if (!string.IsNullOrWhiteSpace(serial) && 
                                !serial.Equals("To Be Filled By O.E.M.", StringComparison.OrdinalIgnoreCase) &&
                                !serial.Equals("Not Specified", StringComparison.OrdinalIgnoreCase))
                            {
                                return serial;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn($"⚠️ Failed to get Motherboard Serial: {ex.Message}");
            }
            return null;
        }

        /// <summary>
        /// Applies the same placeholder filtering as the baseboard reader to Win32_BIOS rows. A
        /// null result becomes UNKNOWN_BIOS in the combined string.
        /// </summary>
        private static string GetBiosSerial()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS"))
                using (var results = searcher.Get())
                {
                    foreach (ManagementObject obj in results)
                    {
                        using (obj)
                        {
                            string serial = obj["SerialNumber"] as string;
                            // Filter out common placeholder values
                            if (!string.IsNullOrWhiteSpace(serial) && 
                                !serial.Equals("To Be Filled By O.E.M.", StringComparison.OrdinalIgnoreCase) &&
                                !serial.Equals("Not Specified", StringComparison.OrdinalIgnoreCase))
                            {
                                return serial;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn($"⚠️ Failed to get BIOS Serial: {ex.Message}");
            }
            return null;
        }

        /// <summary>
        /// Creates a SHA256 hash of the input string for consistent, secure identification
        /// </summary>
        /// <param name="input">The string to hash</param>
        /// <returns>SHA256 hash as URL-safe base64 without padding</returns>
        private static string CreateSha256Hash(string input)
        {
            try
            {
                using (SHA256 sha256 = SHA256.Create())
                {
                    // SHA-256 gives 32 bytes, and standard base64 of 32 bytes is 44 characters
                    // ending in one '='. After '+' and '/' become '-' and '_' and the padding is
                    // trimmed, every hash is 43 characters.
                    byte[] bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(input));
                    // Convert to URL-safe base64 and remove padding
                    return Convert.ToBase64String(bytes)
                        .Replace("+", "-")
                        .Replace("/", "_")
                        .TrimEnd('=');
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"❌ Failed to create SHA256 hash: {ex.Message}");
                // If hashing throws, the caller gets the plain input back, whose length and
                // characters differ from the 43-character hash form.
                return input; // Return original as fallback
            }
        }

        /// <summary>
        /// Gets a shortened version of the unique computer ID for display purposes
        /// </summary>
        /// <returns>First 16 characters of the unique computer ID</returns>
        public static string GetShortComputerId()
        {
            var fullId = GetUniqueComputerId();
            // Keeps the first 16 of the 43 hash characters, so the short ID is a prefix of the
            // full one. The length check covers a shorter string returned when hashing fails.
            return fullId.Length > 16 ? fullId.Substring(0, 16) : fullId;
        }

        /// <summary>
        /// Gets comprehensive information about this computer for debugging
        /// </summary>
        /// <returns>Detailed computer information string</returns>
        public static string GetComputerInfo()
        {
            try
            {
                var info = new StringBuilder();
                info.AppendLine($"🖥️ Computer Identification Details:");
                info.AppendLine($"   Machine Name: {Environment.MachineName}");
                // Each reader runs here directly, and GetUniqueComputerId and GetShortComputerId
                // each repeat all four queries. One call therefore reads every hardware value from
                // WMI three times.
                info.AppendLine($"   Processor ID: {GetProcessorId() ?? "Not Available"}");
                info.AppendLine($"   System UUID: {GetSystemUuid() ?? "Not Available"}");
                info.AppendLine($"   Motherboard Serial: {GetMotherboardSerial() ?? "Not Available"}");
                info.AppendLine($"   BIOS Serial: {GetBiosSerial() ?? "Not Available"}");
                info.AppendLine($"   Unique ID: {GetUniqueComputerId()}");
                info.AppendLine($"   Short ID: {GetShortComputerId()}");
                return info.ToString();
            }
            catch (Exception ex)
            {
                // The error text is returned as the info string instead of being thrown to the
                // caller.
                Logger.Error($"❌ Failed to get computer info: {ex.Message}");
                return $"Error getting computer info: {ex.Message}";
            }
        }
    }
}
