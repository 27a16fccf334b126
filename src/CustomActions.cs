/*
 * Windows Installer custom actions that report installer steps as HTTP GET events. Most public
 * actions build an event name from the AppcastName property plus a step suffix and pass it to
 * SendRequest. SendRequest joins that name to EVENT_URL and builds a User-Agent from name, version
 * and a device id, then hands both to SendGetRequest. The device id is read from UNIQUEUE_PROP or,
 * on first use, computed by GetUniquePropertyValue from a hashed hardware UUID. It is then stored
 * back in UNIQUEUE_PROP so later actions in the same session reuse it. WaitToFinish only waits,
 * while LongAction and Exited pause before sending.
 */
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace RequestSender
{
    public class CustomActions
    {
        /// <summary>
        /// Always returns Success, so reaching the time limit never fails the install; both exits
        /// are checked before logging, so with none or one rundll32 running it returns on the first
        /// pass without a log line.
        /// </summary>
        [CustomAction]
        public static ActionResult WaitToFinish(Session session)
        {
            // Polls every 500 ms and leaves when at most one rundll32 process is left, or after 60
            // seconds, as an unrelated rundll32 on the machine may never end.
            Stopwatch waited = Stopwatch.StartNew();
            while (true)  // Loop to check for the process until one is left or time is up
            {
                // The list counts every rundll32 on the machine, not only ones this installer
                // started; with the 500 ms sleep, the 60-second limit allows about 120 polls.
                Process[] processes = Process.GetProcessesByName("rundll32");

                // If there is one process (the current one)
                if (processes.Length <= 1 || waited.Elapsed.TotalSeconds >= 60)
                {
                    break;  // Exit the loop when only one process is left, or after 60 seconds
                }    
                // Log the processes that are still running
                session.Log("Still running: " + string.Join(", ", processes.Select(p => p.Id)));

                // Sleep for 500 milliseconds before checking again
                Thread.Sleep(500);
            }

            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult LongAction(Session session)
        {
            // MessageBox.Show blocks until the user closes it, so this action takes 10 seconds
            // plus however long both boxes stay open before the event is sent.
            MessageBox.Show("This is a dialog box. The program will sleep for 10 seconds.", "Dialog Box");

            // Sleep for 10 seconds
            Thread.Sleep(10000);

            // Show another dialog box after the sleep
            MessageBox.Show("10 seconds have passed", "Dialog Box");

            // The event name uses the raw AppcastName, not the default SendRequest applies to the
            // User-Agent; with AppcastName unset the name is just "_Long".
            return SendRequest(session, session["AppcastName"] + "_Long"); // Call SendRequest
        }

        [CustomAction]
        public static ActionResult Uninstall(Session session)
        {
            // Uninstall, Start and Finish send fixed event names without the AppcastName prefix;
            // only the User-Agent carries the product name for them.
            return SendRequest(session, "uninstall"); // Call SendRequest
        }

        [CustomAction]
        public static ActionResult FinishInstall(Session session)
        {
            return SendRequest(session, session["AppcastName"] + "_finish_install"); // Call SendRequest
        }

        [CustomAction]
        public static ActionResult Exited(Session session)
        {
            // The sleep runs before the request, so this action holds the installer for 10 seconds
            // whatever the request result.
            Thread.Sleep(10000);
            // Example: AppcastName "app" and ACTIVE_WINDOW_NAME "Eula" give the event
            // "app_exited_Eula"; an unset window property leaves the name ending in "_exited_".
            return SendRequest(session, session["AppcastName"] + "_exited_" + session["ACTIVE_WINDOW_NAME"]); // Call SendRequest
        }

        [CustomAction]
        public static ActionResult CancelNo(Session session)
        {
            return SendRequest(session, session["AppcastName"] + "_cancel_no_clicked_" + session["ACTIVE_WINDOW_NAME"]); // Call SendRequest
        }

        [CustomAction]
        public static ActionResult CancelYes(Session session)
        {
            return SendRequest(session, session["AppcastName"] + "_cancel_yes_clicked_" + session["ACTIVE_WINDOW_NAME"]); // Call SendRequest
        }

        [CustomAction]
        public static ActionResult Start(Session session)
        {
            return SendRequest(session, "start"); // Call SendRequest
        }

        [CustomAction]
        public static ActionResult Finish(Session session)
        {
            return SendRequest(session, "finish"); // Call SendRequest
        }

        [CustomAction]
        public static ActionResult BackWelcome(Session session)
        {
            return SendRequest(session, session["AppcastName"] + "_back_welcome"); // Call SendRequest
        }

        [CustomAction]
        public static ActionResult BackEula(Session session)
        {
            return SendRequest(session, session["AppcastName"] + "_back_eula"); // Call SendRequest
        }

        [CustomAction]
        public static ActionResult BackInstalFolder(Session session)
        {
            return SendRequest(session, session["AppcastName"] + "_back_Install_folder"); // Call SendRequest
        }

        [CustomAction]
        public static ActionResult BackReadyInstallation(Session session)
        {
            return SendRequest(session, session["AppcastName"] + "_back_ready_installation"); // Call SendRequest
        }

        [CustomAction]
        public static ActionResult NextWelcome(Session session)
        {
            return SendRequest(session, session["AppcastName"] + "_next_welcome"); // Call SendRequest
        }

        [CustomAction]
        public static ActionResult NextEula(Session session)
        {
            return SendRequest(session, session["AppcastName"] + "_next_eula"); // Call SendRequest
        }

        [CustomAction]
        public static ActionResult NextInstalFolder(Session session)
        {
            return SendRequest(session, session["AppcastName"] + "_next_Install_folder"); // Call SendRequest
        }

        [CustomAction]
        public static ActionResult NextReadyInstallation(Session session)
        {
            return SendRequest(session, session["AppcastName"] + "_next_ready_installation"); // Call SendRequest
        }

        [CustomAction]
        public static ActionResult CancelWelcome(Session session)
        {
            return SendRequest(session, session["AppcastName"] + "_cancel_welcome"); // Call SendRequest
        }

        [CustomAction]
        public static ActionResult CancelEula(Session session)
        {
            return SendRequest(session, session["AppcastName"] + "_cancel_eula"); // Call SendRequest
        }

        [CustomAction]
        public static ActionResult CancelInstalFolder(Session session)
        {
            return SendRequest(session, session["AppcastName"] + "_cancel_Install_folder"); // Call SendRequest
        }

        [CustomAction]
        public static ActionResult CancelReadyInstallation(Session session)
        {
            return SendRequest(session, session["AppcastName"] + "_cancel_ready_installation"); // Call SendRequest
        }

        /// <summary>
        /// Returns Failure only when an exception escapes to one of its catch blocks; the security
        /// protocol it sets is a process-wide static, so it also applies to later connections in
        /// this process.
        /// </summary>
        private static ActionResult SendRequest(Session session, string eventName)
        {
            try
            {
                session.Log("Begin SendRequest");

                // Set the security protocol to TLS 1.2
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                session.Log("Set security protocol to TLS 1.2");

                // Create the full URL. A property that is not set reads as "", which takes the default.
                string eventUrl = session["EVENT_URL"];
                // Example: EVENT_URL "base" and event "app_next_eula" give "base/app_next_eula";
                // no trimming is done, so a trailing slash in EVENT_URL yields two slashes.
                string fullUrl = (eventUrl == "" ? "https://example.com" : eventUrl) + "/" + eventName;
                session.Log("Full URL: " + fullUrl);
                // Construct the User-Agent string
                string appcastName = session["AppcastName"];
                // Only an empty value takes the default, and these defaults feed the User-Agent
                // alone, not the event name the caller already built.
                appcastName = appcastName == "" ? "letscompress" : appcastName;
                string productVersion = session["ProductVersion"];
                productVersion = productVersion == "" ? "1.0.0" : productVersion;
                string DEVICE_ID = session["UNIQUEUE_PROP"];
                if (string.IsNullOrEmpty(DEVICE_ID))
                {
                    // Storing the id in the session lets later actions skip the WMI query; if this
                    // returns null, the interpolated User-Agent ends with an empty id, such as
                    // "app/1.0.0/".
                    DEVICE_ID = GetUniquePropertyValue();
                    session["UNIQUEUE_PROP"] = DEVICE_ID; // בקשה ראשונה - לקרוא ולקבל
                }
                string userAgent = $"{appcastName}/{productVersion}/{DEVICE_ID}"; // User-Agent string
                session.Log("User-Agent: " + userAgent);      
                
                try
                {
                    session.Log("Sending GET request...");
                    // SendGetRequest logs and absorbs its own errors, so a failed or timed-out
                    // request still reaches the next log line and does not by itself make the
                    // action fail.
                    SendGetRequest(fullUrl, userAgent, session);
                    session.Log("GET request sent successfully.");
                }
                catch (Exception ex)
                {
                    session.Log("Error: " + ex.Message);
                    return ActionResult.Failure;
                }

                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                // This catch covers failures in reading properties, building the id or logging,
                // and reports Failure to Windows Installer.
                session.Log("Error: " + ex.Message);
                return ActionResult.Failure;
            }
        }

        /// <summary>
        /// Waits for the response only to log it; the body is never read, and the using block
        /// disposes the response to release the connection.
        /// </summary>
        private static void SendGetRequest(string url, string userAgent, Session session)
        {
            try
            {
                // Step 1: Creating HttpWebRequest
                session.Log("Creating HTTP request...");
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                request.UserAgent = userAgent;
                // The timeout bounds GetResponse, so a server slower than one second yields a
                // WebException with Timeout status, handled below.
                request.Timeout = 1000; // Timeout in milliseconds
                session.Log($"Request timeout set to: {request.Timeout} ms");

                // Step 2: Sending request
                session.Log("Sending HTTP request...");
                using (WebResponse response = request.GetResponse())
                {
                    session.Log("Response received and connection closed.");
                }
            }
            catch (WebException webEx)
            {
                // GetResponse also throws WebException for non-success HTTP status codes, so
                // server errors land here and are only logged.
                session.Log("WebException: " + webEx.Message);
                if (webEx.Status == WebExceptionStatus.Timeout)
                {
                    session.Log("The request timed out.");
                }
            }
            catch (Exception ex)
            {
                session.Log("Error initiating request: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns a 40-character lowercase hex SHA-1 of the hardware UUID read through WMI, or
        /// null on any error, so the UUID itself is never placed in the User-Agent.
        /// </summary>
        private static string GetUniquePropertyValue()
        {
            try
            {
                string machineGuid = null;

                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct"))
                {
                    // If the query returns several rows, the last row's UUID is kept; no rows
                    // leave it null and lead to the throw below.
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        machineGuid = obj["UUID"]?.ToString();
                    }
                }

                if (string.IsNullOrEmpty(machineGuid))
                {
                    // This throw is caught by this method's own catch, turning a missing UUID into
                    // a null return.
                    throw new Exception("Machine GUID could not be retrieved.");
                }

                // Hash the Machine GUID using SHA-1
                using (SHA1 sha1 = SHA1.Create())
                {
                    byte[] guidBytes = Encoding.UTF8.GetBytes(machineGuid);
                    byte[] hashBytes = sha1.ComputeHash(guidBytes);
                    StringBuilder sb = new StringBuilder();
                    foreach (byte hashByte in hashBytes)
                    {
                        // "x2" pads each byte to two lowercase hex digits, so the 20 SHA-1 bytes
                        // always give 40 characters; byte 10 becomes "0a".
                        sb.Append(hashByte.ToString("x2")); // Convert to hexadecimal
                    }
                    return sb.ToString();
                }
            }
            catch (Exception ex)
            {
                // The method has no session, so this error goes to the console rather than the
                // installer log.
                Console.WriteLine("Error: " + ex.Message);
                return null;
            }
        }
    }
}
