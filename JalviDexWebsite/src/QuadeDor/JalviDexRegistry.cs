using System;
using Microsoft.Win32;
using System.Security; // For SecurityException

namespace QuadeDor
{
    /// <summary>
    /// Handles reading and writing global settings to the LOCAL_MACHINE registry hive
    /// under the key: SOFTWARE\3eyes
    /// </summary>
    public static class JalviDexRegistry // Using static class as methods are stateless
    {
        // The base path relative to LocalMachine
        private const string RegistrySubKeyPath = @"SOFTWARE\3eyes";

        /// <summary>
        /// Sets a string value in the specified registry key for ALL USERS.
        /// Creates the key SOFTWARE\3eyes under HKEY_LOCAL_MACHINE if it doesn't exist.
        /// Requires Administrator privileges to run the application.
        /// </summary>
        /// <param name="valueName">The name of the value to set.</param>
        /// <param name="valueData">The string data to set.</param>
        /// <returns>True if successful, false otherwise (e.g., permission denied, null name).</returns>
        public static bool SetRegistryValueForAllUsers(string valueName, string valueData)
        {
            // A null or empty name would address the key's default value, so it is rejected here.
            if (string.IsNullOrEmpty(valueName))
            {
                Console.Error.WriteLine("Error: Registry value name cannot be null or empty.");
                return false; // Indicate failure
            }

            // Handle potential null data gracefully, storing an empty string
            string dataToSet = valueData ?? string.Empty;

            // Every value lives directly under HKLM\SOFTWARE\3eyes, with no per-user subkey.
            try
            {
                // Use LocalMachine for settings available to all users, requires admin rights
                RegistryKey rootKey = Registry.LocalMachine;
                // Use CreateSubKey to ensure the path exists.
                using (RegistryKey actualKey = rootKey.CreateSubKey(RegistrySubKeyPath, RegistryKeyPermissionCheck.ReadWriteSubTree)) // Use ReadWriteSubTree when creating
                {
                    // CreateSubKey returns an existing key or creates it; a null result is treated
                    // as failure and not thrown.
                    if (actualKey == null)
                    {
                        Console.Error.WriteLine($"Error: Could not create or open registry key: HKLM\\{RegistrySubKeyPath}. Ensure you are running as Administrator.");
                        return false;
                    }

                    // Stored as REG_SZ. An existing value of another kind with this name is
                    // replaced.
                    actualKey.SetValue(valueName, dataToSet, RegistryValueKind.String);

                    Console.WriteLine($"Successfully set registry value: HKLM\\{RegistrySubKeyPath}\\{valueName} = \"{dataToSet}\"");
                    // Every failure path returns false and never throws, so callers must check the
                    // result.
                    return true; // Successfully set
                }
            }
            catch (SecurityException ex)
            {
                // Catch specific exception for permission issues
                Console.Error.WriteLine($"Registry Error: Permission denied. Ensure the application is run with Administrator privileges. Details: {ex.Message}");
                return false; // Failed
            }
            catch (UnauthorizedAccessException ex)
            {
                // Also relevant for permission issues when writing
                Console.Error.WriteLine($"Registry Error: Unauthorized access. Ensure the application is run with Administrator privileges. Details: {ex.Message}");
                return false; // Failed
            }
            catch (Exception ex)
            {
                // Catch any other unexpected errors
                Console.Error.WriteLine($"Registry Error: An unexpected error occurred. {ex.Message}");
                return false; // Failed
            }
        }

        /// <summary>
        /// Gets a string value from the specified registry key under HKEY_LOCAL_MACHINE.
        /// </summary>
        /// <param name="valueName">The name of the value to retrieve.</param>
        /// <returns>The string value if found, otherwise null.</returns>
        public static string GetRegistryValueForAllUsers(string valueName)
        {
            // Rejected for the same reason as in the setter: an empty name would read the key's
            // default value.
            if (string.IsNullOrEmpty(valueName))
            {
                Console.Error.WriteLine("Error: Registry value name cannot be null or empty.");
                return null; // Indicate failure clearly
            }

            try
            {
                RegistryKey rootKey = Registry.LocalMachine;
                // Open the key for reading only. Returns null if it doesn't exist.
                using (RegistryKey actualKey = rootKey.OpenSubKey(RegistrySubKeyPath, false))
                {
                    // A missing key, a missing value, a non-string value and an exception all
                    // return null, so callers cannot tell them apart.
                    if (actualKey == null)
                    {
                        // Key doesn't exist - this is not necessarily an error state.
                        Console.WriteLine($"Registry Info: Key HKLM\\{RegistrySubKeyPath} not found.");
                        return null; // Value cannot be read
                    }

                    // GetValue returns null if the valueName doesn't exist.
                    object value = actualKey.GetValue(valueName);

                    if (value == null)
                    {
                        Console.WriteLine($"Registry Info: Value '{valueName}' not found under HKLM\\{RegistrySubKeyPath}.");
                        return null; // Value explicitly not found or is null
                    }

                    // Return the value if it's a string, otherwise indicate failure or unexpected type
                    return value as string; // Returns the string, or null if it wasn't a string type
                }
            }
            catch (SecurityException ex)
            {
                Console.Error.WriteLine($"Registry Error: Permission denied while trying to read. Check privileges. Details: {ex.Message}");
                return null; // Failed
            }
            catch (UnauthorizedAccessException ex)
            {
                Console.Error.WriteLine($"Registry Error: Unauthorized access while trying to read. Details: {ex.Message}");
                return null; // Failed
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Registry Error: An unexpected error occurred during read. {ex.Message}");
                return null; // Failed
            }
        }
    }
}
