/*
 * Reads and writes the current user's webcam consent values in the registry.
 * IsDesktopCameraAllowed returns false only when the global store or its NonPackaged subkey holds
 * a Value of "Deny". TryEnableForThisApp writes "Allow" to both of these and to a subkey for the
 * running executable, and reports the outcome through a message instead of throwing.
 */
using System;
using Microsoft.Win32;

namespace SalonCheckin.Helpers
{
    public static class DesktopCameraAccess
    {
        private const string WebcamStore =
            @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\webcam";

        public static bool IsDesktopCameraAllowed()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(WebcamStore);
                // A missing key or a non-string value yields null, which does not match "Deny" and
                // so counts as allowed.
                if (string.Equals(key?.GetValue("Value") as string, "Deny", StringComparison.OrdinalIgnoreCase))
                    return false;

                using var app = Registry.CurrentUser.OpenSubKey(
                    WebcamStore + @"\NonPackaged");
                if (string.Equals(app?.GetValue("Value") as string, "Deny", StringComparison.OrdinalIgnoreCase))
                    return false;

                return true;
            }
            catch
            {
                // Any registry error is also read as allowed.
                return true;
            }
        }

        /// <summary>
        /// Allows this exe to use the webcam via HKCU consent keys (kiosk / user-mode Win32).
        /// Run once as the signed-in user if QR camera is blocked.
        /// </summary>
        public static bool TryEnableForThisApp(out string message)
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(WebcamStore))
                    key?.SetValue("Value", "Allow", RegistryValueKind.String);

                using (var app = Registry.CurrentUser.CreateSubKey(
                    WebcamStore + @"\NonPackaged"))
                    app?.SetValue("Value", "Allow", RegistryValueKind.String);

                var exe = Environment.ProcessPath;
                if (!string.IsNullOrWhiteSpace(exe))
                {
                    // The registry uses backslash as a path separator, so the executable path is
                    // flattened into one key name; for example, C:\Kiosk\app.exe becomes
                    // C:#Kiosk#app.exe.
                    var appKey = exe.Replace('\\', '#');
                    using var perApp = Registry.CurrentUser.CreateSubKey(
                        WebcamStore + @"\NonPackaged\" + appKey);
                    if (perApp != null)
                    {
                        perApp.SetValue("Value", "Allow", RegistryValueKind.String);
                        // The start time is stored as a UTC FILETIME in a 64-bit value, and the
                        // stop time is set to zero.
                        perApp.SetValue(
                            "LastUsedTimeStart",
                            DateTime.UtcNow.ToFileTimeUtc(),
                            RegistryValueKind.QWord);
                        perApp.SetValue("LastUsedTimeStop", 0L, RegistryValueKind.QWord);
                    }
                }

                message = "Camera access enabled for this app.";
                return true;
            }
            catch (Exception ex)
            {
                message = "Could not enable camera access: " + ex.Message;
                return false;
            }
        }
    }
}
