/*
 * Handles a blocked-program notification by asking the user whether to request permission to run
 * it. If they ask, the file's size and version details are collected and POSTed as JSON to the
 * server, and the returned request ID is stored so a later response can be matched. If they
 * decline, the action is only logged. Every method catches its own exceptions, so a failure is
 * logged or shown in a message box and is never passed back to the caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace CysaRia
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Show permission request dialog (simplified - no service integration)
        /// </summary>
        private void ShowPermissionRequestDialog(dynamic notification)
        {
            // Exceptions from reading the notification, from the form, or from the follow-up calls
            // are only logged, so on failure the user sees no dialog and nothing is sent.
            try
            {
                // The notification's members are read by name at runtime. A missing member or a
                // value that cannot convert to string may throw here, before the form opens.
                string fileName = notification.fileName;
                string message = notification.message;
                string originalPath = notification.originalPath;
                string blockedPath = notification.blockedPath;
                string username = notification.username;

                // Show permission request form
                using (var permissionForm = new PermissionRequestForm(
                    fileName, originalPath, blockedPath, username, message))
                {
                    var result = permissionForm.ShowDialog();
                    
                    // Only OK together with RequestPermission counts as a request. Cancel, closing
                    // the window, or OK without that flag all take the decline path.
                    if (result == DialogResult.OK && permissionForm.RequestPermission)
                    {
                        // User chose to request permission - send request to API
                        Logger.Info($"User {username} requested permission for '{fileName}'");
                        // The returned task is not awaited, so this method returns once the async
                        // call reaches its first await. Errors after that are handled by the
                        // called method's own catch.
                        SendPermissionRequestToApi(fileName, originalPath, blockedPath, username);
                    }
                    else
                    {
                        // User chose to keep file blocked - send denial response
                        Logger.Info($"User {username} chose to keep '{fileName}' blocked");
                        SendPermissionDeniedToService(fileName, originalPath, blockedPath, username);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Error showing permission request dialog: {ex.Message}");
            }
        }

        /// <summary>
        /// Send permission request to API server
        /// </summary>
        private async Task SendPermissionRequestToApi(string fileName, string originalPath, string blockedPath, string username)
        {
            // Network, serialization and response-parsing errors all end in the same generic error
            // box, with details only in the log.
            try
            {
                // Get file metadata
                var fileInfo = GetFileInformation(originalPath, blockedPath);
                
                // The property names here become the JSON field names in the request body.
                // RequestDate is UTC.
                var requestData = new
                {
                    DeviceId = device_id,
                    UserName = username,
                    FileName = fileName,
                    OriginalPath = originalPath,
                    BlockedPath = blockedPath,
                    FileDescription = fileInfo.Description,
                    FileVersion = fileInfo.Version,
                    FileSize = fileInfo.Size,
                    Publisher = fileInfo.Publisher,
                    RequestDate = DateTime.UtcNow,
                    RequestType = "executable_permission"
                };

                var json = JsonConvert.SerializeObject(requestData);
                // websiteRoot is used as given, so it must not end with a slash or the URL will
                // contain a double slash.
                var url = $"{websiteRoot}/api/RequestPermission";
                
                // Show waiting dialog
                ShowPermissionWaitingDialog(fileName, originalPath, blockedPath, username);

                using (var client = CreateDirectHttpClient(30))
                {
                    client.Timeout = TimeSpan.FromSeconds(30);
                    var content = new StringContent(json, Encoding.UTF8, "application/json");
                    
                    var response = await client.PostAsync(url, content);
                    
                    if (response.IsSuccessStatusCode)
                    {
                        var responseText = await response.Content.ReadAsStringAsync();
                        // The body is parsed without a schema. If requestId is absent it comes
                        // back null, and a body that is not a JSON object makes the member access
                        // throw into the outer catch.
                        dynamic responseData = JsonConvert.DeserializeObject(responseText);
                        
                        // Store the permission request for response handling
                        string requestId = responseData.requestId;
                        Logger.Info($"Permission request sent successfully. Request ID: {requestId}");
                        
                        // Store request details for response matching
                        StorePermissionRequest(requestId, fileName, originalPath, blockedPath, username);
                    }
                    else
                    {
                        Logger.Error($"Failed to send permission request: {response.StatusCode}");
                        MessageBox.Show($"Failed to send permission request. Please try again.", 
                            "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Error sending permission request: {ex.Message}");
                MessageBox.Show($"Error sending permission request. Please try again.", 
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Get file information for permission request
        /// </summary>
        private dynamic GetFileInformation(string originalPath, string blockedPath)
        {
            // Any exception falls through to the "Error reading file" result, so callers always
            // get an object with the same member names.
            try
            {
                // Try to get info from blocked path first (more reliable)
                var filePath = File.Exists(blockedPath) ? blockedPath : originalPath;
                
                if (File.Exists(filePath))
                {
                    var fileInfo = new FileInfo(filePath);
                    // FileVersionInfo can return null description, version or company for files
                    // without a version resource, so each one falls back to "Unknown".
                    var versionInfo = FileVersionInfo.GetVersionInfo(filePath);
                    
                    return new
                    {
                        Size = fileInfo.Length,
                        Description = versionInfo.FileDescription ?? "Unknown",
                        Version = versionInfo.FileVersion ?? "Unknown",
                        Publisher = versionInfo.CompanyName ?? "Unknown",
                        LastWriteTime = fileInfo.CreationTime
                    };
                }

                // Size is an int here but a long in the found branch. This works because callers
                // read it through dynamic.
                return new
                {
                    Size = 0,
                    Description = "File not found",
                    Version = "Unknown",
                    Publisher = "Unknown",
                    LastWriteTime = DateTime.MinValue
                };
            }
            catch (Exception ex)
            {
                Logger.Error($"Error getting file information: {ex.Message}");
                return new
                {
                    Size = 0,
                    Description = "Error reading file",
                    Version = "Unknown",
                    Publisher = "Unknown",
                    LastWriteTime = DateTime.MinValue
                };
            }
        }

        /// <summary>
        /// Store permission request for response handling
        /// </summary>
        private void StorePermissionRequest(string requestId, string fileName, string originalPath, string blockedPath, string username)
        {
            // RequestTime records when the ID was stored locally, which comes after the POST
            // completes, not when the request was built.
            var requestInfo = new
            {
                FileName = fileName,
                OriginalPath = originalPath,
                BlockedPath = blockedPath,
                Username = username,
                RequestTime = DateTime.UtcNow
            };

            // The entry is keyed by the server-issued ID, the same value the response handler must
            // look up.
            _pendingPermissionRequests[requestId] = requestInfo;
            Logger.Debug($"Stored permission request {requestId} for file {fileName}");
        }

        /// <summary>
        /// Show permission waiting dialog
        /// </summary>
        private void ShowPermissionWaitingDialog(string fileName, string originalPath, string blockedPath, string username)
        {
            try
            {
                // The message is fixed text except for the file name. The other parameters are not
                // used in it.
                MessageBox.Show($"📱 PERMISSION REQUEST SENT\n\n" +
                    $"A request to run '{fileName}' has been sent to your parent.\n\n" +
                    $"You will be notified when they respond.\n\n" +
                    $"The program will remain blocked until approved.", 
                    "Waiting for Permission", 
                    MessageBoxButtons.OK, 
                    MessageBoxIcon.Information);

                Logger.Info($"Permission request sent for '{fileName}' - waiting for parent response");
            }
            catch (Exception ex)
            {
                Logger.Error($"Error showing waiting dialog: {ex.Message}");
            }
        }

        /// <summary>
        /// Send permission denied response to service  
        /// </summary>
        private void SendPermissionDeniedToService(string fileName, string originalPath, string blockedPath, string username)
        {
            // Both try blocks only log, so a failure here never reaches
            // ShowPermissionRequestDialog and the file simply stays blocked.
            try
            {
                // Build denial response - file stays blocked
                var responseData = new
                {
                    FileName = fileName,
                    OriginalPath = originalPath,
                    BlockedPath = blockedPath,
                    Username = username,
                    UserAction = false, // User declined to request permission
                    ResponseTime = DateTime.UtcNow,
                    Action = "user_declined_request"
                };

                var jsonResponse = JsonConvert.SerializeObject(responseData);
                // The serialized payload is wrapped in permission_response tags.
                var responseMessage = $"<permission_response>{jsonResponse}</permission_response>";

                try
                {
                    Logger.Debug($"User declined to request permission for: {fileName}");
                }
                catch (Exception ex)
                {
                    Logger.Error($"Error sending IPC response: {ex.Message}");
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Error sending permission denied response: {ex.Message}");
            }
        }
    }
}
