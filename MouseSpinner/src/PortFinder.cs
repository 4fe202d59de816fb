using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace MouseSpinner
{
    /// <summary>
    /// Find a specific port from the control panel.  Uses WMI to query for devices which are in good working order.  
    /// </summary>
    internal static class PortFinder
    {
        /// <summary>
        /// Finds the port named Mouse Spinner Control.  If this function doesn't find 
        /// the port, it may not be plugged in or there might be something wrong with the 
        /// device driver.  The system doesn't expose any method to discover missing or 
        /// defective devices.  
        /// </summary>
        internal static bool TryGetMouseSpinnerPort(out string portName, out string errorMessage)
        {
            // The device name must match exactly, followed by a space and the port in parentheses.
            return TryGetPort("Mouse Spinner Control", out portName, out errorMessage);
        }

        /// <summary>
        /// Searches only devices Windows reports as working (error code 0); a disabled or faulted
        /// device is never found.
        /// </summary>
        private static bool TryGetPort(string description, out string portName, out string errorMessage)
        {
            portName = null;
            errorMessage = String.Empty;

            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE ConfigManagerErrorCode = 0"))
                {
                    //convert the query look at the results and remember them in a list
                    List<ManagementBaseObject> all = searcher.Get().Cast<ManagementBaseObject>().ToList();
                    // Devices without a Name are labelled so the prefix match below skips them
                    // rather than failing.
                    List<string> names = all.Select(p => (p["Name"] != null ? p["Name"].ToString() : "Unnamed Device")).ToList();

                    // Only the first matching device is used.
                    foreach (var device in names.Where(s => s.StartsWith(description + " (")))
                    {
                        var beginParen = device.IndexOf('(');
                        var endParen = device.IndexOf(')');
                        if (beginParen == -1 || endParen == -1)
                            return false;

                        // For a name "Mouse Spinner Control (COM5)" this yields "COM5".
                        portName = device.Substring(beginParen + 1, endParen - beginParen - 1);
                        return true;
                    }
                }
                errorMessage = "Did not find a port named '" + description + "'";
                return false;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }
    }





}
