using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace QuadeDor
{
    /// <summary>
    /// Class to manage Windows proxy registry settings
    /// </summary>
    public class WindowsProxyByRegistry
    {
        // Constants for proxy settings
        private const int INTERNET_OPTION_SETTINGS_CHANGED = 39;
        /// <summary>
        /// WinInet option ids. SETTINGS_CHANGED is sent before REFRESH so that running WinInet
        /// clients reload the registry values.
        /// </summary>
        private const int INTERNET_OPTION_REFRESH = 37;

        #region External Definitions

        /// <summary>
        /// WinInet API to apply proxy changes
        /// </summary>
        [DllImport("wininet.dll", EntryPoint = "InternetSetOption", SetLastError = true)]
        public static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

        #endregion

        /// <summary>
        ///  Create Proxy Settings in Windows Registry://HKCU:\Software\Microsoft\Windows\CurrentVersion\Internet Settings
        ///  for the current user, no admin privilege needed
        /// </summary>
        /// <param name="port"></param>
        public static void CreateProxySettingsInWindowsRegistry(int port)
        {
            //HKCU:/software/microsoft/windows/currentversion/internet settings proxyenable = 1
            //HKCU:\Software\Microsoft\Windows\CurrentVersion\Internet Settings proxyserver = 127.0.0.1:9000 
            string proxy = $"127.0.0.1:{port}";

            // Cập nhật proxy hệ thống (Internet Options)
            if (SetSystemProxy(proxy))
            {
                // The outcome only goes to the console. Use SetSystemProxy when the caller needs
                // the result. The address is always loopback, with the port written as given.
                Console.WriteLine($"Successfully updated system proxy to: {proxy}");
            }
            else
            {
                Console.WriteLine("Failed to update system proxy.");
            }
        }

        /// <summary>
        /// Update Windows proxy settings
        /// </summary>
        /// <param name="proxy"></param>
        public static bool SetSystemProxy(string proxy)
        {
            try
            {
                // Update proxy in registry
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings", true))
                {
                    // The key is opened writable. A missing key returns false before WinInet is
                    // notified. The int 1 is stored as REG_DWORD, which IsProxyConfigured later
                    // casts back to int. The override list "localhost;<local>" bypasses the proxy
                    // for localhost and for host names without a dot.
                    if (key == null)
                    {
                        Console.WriteLine("Registry key for Internet Settings not found.");
                        return false;
                    }

                    // Setting Enable Proxy
                    key.SetValue("ProxyEnable", 1);

                    // Setting Proxy Server
                    key.SetValue("ProxyServer", proxy);

                    // Setting bypasslist
                    key.SetValue("ProxyOverride", @"localhost;<local>", RegistryValueKind.String);
                }

                // Apply proxy change immediately
                InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
                // A zero handle applies the notification process-wide rather than to a single
                // session.
                InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error updating proxy settings: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Check if proxy settings are properly configured
        /// </summary>
        /// <param name="expectedPort">Expected proxy port</param>
        /// <returns>True if proxy is configured correctly</returns>
        public static bool IsProxyConfigured(int expectedPort = 8080)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings", false))
                {
                    if (key == null)
                    {
                        return false;
                    }

                    var proxyEnable = key.GetValue("ProxyEnable");
                    if (proxyEnable == null || (int)proxyEnable != 1)
                    {
                        return false;
                    }

                    var proxyServer = key.GetValue("ProxyServer");
                    if (proxyServer == null)
                    {
                        return false;
                    }

                    string expectedProxy = $"127.0.0.1:{expectedPort}";
                    return proxyServer.ToString() == expectedProxy;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Removes a system proxy entry for 127.0.0.1:port that nothing listens on (left behind by a
        /// session that ended without cleaning up). Returns whether it removed one.
        /// </summary>
        public static bool CleanupStaleProxy(int port)
        {
            if (!IsProxyConfigured(port)) return false;
            try
            {
                using (var client = new System.Net.Sockets.TcpClient())
                {
                    client.Connect(System.Net.IPAddress.Loopback, port);
                    return false;
                }
            }
            catch (System.Net.Sockets.SocketException)
            {
                RemoveSystemProxy();
                return true;
            }
        }

        /// <summary>
        /// Remove system proxy settings
        /// </summary>
        /// <returns>True if successful</returns>
        public static bool RemoveSystemProxy()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings", true))
                {
                    if (key == null)
                    {
                        Console.WriteLine("Cannot open Internet Settings registry key.");
                        return false;
                    }

                    // Disable proxy and remove proxy server setting
                    key.SetValue("ProxyEnable", 0);
                    // Passing false makes a missing value a no-op instead of an exception.
                    // ProxyOverride is left in place.
                    key.DeleteValue("ProxyServer", false);
                }

                // Apply changes immediately
                InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
                // The same notify-then-refresh order as SetSystemProxy, so clients drop the proxy
                // without restarting.
                InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error removing proxy settings: " + ex.Message);
                return false;
            }
        }
    }
}
