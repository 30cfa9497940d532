/*
 * Builds a machine identifier from four WMI hardware values: processor ID, product UUID, baseboard
 * serial and BIOS serial. Each helper catches its own errors and returns null on failure, and null
 * values are replaced by fixed placeholder words. The four strings are joined with "|", hashed
 * with SHA-256 and encoded as URL-safe Base64 without padding. The result depends only on the
 * hardware values, so repeated calls on the same machine give the same text, unless the outer
 * catch builds the fallback.
 */
using System;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using NLog;

namespace WindowsNetworking
{
    /// <summary>
    /// Generates a unique computer identifier based on hardware IDs
    /// Uses CPU ID, System UUID, Motherboard Serial and BIOS Serial
    /// </summary>
    public static class ComputerIdentifier
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Gets a unique computer identifier derived from hardware IDs
        /// </summary>
        public static string GetUniqueComputerId()
        {
            try
            {
                Logger.Debug("🖥️ COMPUTER ID: Generating unique computer identifier...");

                // Get hardware IDs for uniqueness
                string cpuId = GetProcessorId();
                Logger.Debug($"📊 Processor ID: {cpuId ?? "NULL"}");

                string systemUuid = GetSystemUuid();
                Logger.Debug($"📊 System UUID: {systemUuid ?? "NULL"}");

                string motherboardSerial = GetMotherboardSerial();
                Logger.Debug($"📊 Motherboard Serial: {motherboardSerial ?? "NULL"}");

                string biosSerial = GetBiosSerial();
                Logger.Debug($"📊 BIOS Serial: {biosSerial ?? "NULL"}");

                // Combine hardware IDs
                var combinedIds = new[] { cpuId ?? "UNKNOWN_CPU", systemUuid ?? "UNKNOWN_UUID", motherboardSerial ?? "UNKNOWN_MB", biosSerial ?? "UNKNOWN_BIOS" };
                var combined = string.Join("|", combinedIds);
                Logger.Debug($"📊 Combined ID: {combined}");

                var computerId = CreateSha256Hash(combined);
                Logger.Info($"✅ COMPUTER ID: Generated unique computer identifier: {computerId}");

                return computerId;
            }
            catch (Exception ex)
            {
                Logger.Error($"❌ COMPUTER ID ERROR: Failed to generate computer identifier: {ex.Message}");
                Logger.Error($"Stack trace: {ex.StackTrace}");

                // Fallback: Use machine name + tick count
                var fallbackId = $"FALLBACK_{Environment.MachineName}_{Environment.TickCount}";
                Logger.Warn($"⚠️ COMPUTER ID FALLBACK: Using fallback identifier: {fallbackId}");

                return CreateSha256Hash(fallbackId);
            }
        }

        private static string GetProcessorId()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("Select ProcessorID From Win32_processor"))
                {
                    // Returns the first instance the query yields. On a machine with several
                    // processors, the others are ignored.
                    foreach (ManagementBaseObject obj in searcher.Get())
                    {
                        using (obj)
                        {
                            // The cast gives null when the property is null. The using block
                            // disposes the object before the return value leaves the method.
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
            catch (Exception ex)
            {
                Logger.Warn($"⚠️ Failed to get System UUID: {ex.Message}");
            }
            return null;
        }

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
                            var serial = obj["SerialNumber"] as string;
                            // Blank values and the two placeholder texts, compared without regard
                            // to case, are skipped. The loop then moves on to any further
                            // instances, and null is returned if none qualifies.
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
                            var serial = obj["SerialNumber"] as string;
                            // Same filter as the baseboard serial, applied to each BIOS instance
                            // in turn.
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

        private static string CreateSha256Hash(string input)
        {
            try
            {
                using (var sha256 = SHA256.Create())
                {
                    // The hash is always 32 bytes, which Base64 turns into 44 characters ending in
                    // one "=". Trimming the padding leaves 43 characters.
                    var hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(input));
                    // Replacing "+" and "/" with "-" and "_" gives the URL-safe Base64 alphabet,
                    // so the identifier can go into URLs or file names without escaping.
                    return Convert.ToBase64String(hashBytes)
                        .Replace("+", "-")
                        .Replace("/", "_")
                        .TrimEnd('=');
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"❌ Failed to create SHA256 hash: {ex.Message}");
                // On failure the caller gets the unhashed input instead, for example the joined
                // hardware string.
                return input; // Return original if hashing fails
            }
        }
    }
}
