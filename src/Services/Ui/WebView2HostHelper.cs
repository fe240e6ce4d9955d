using System.IO;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace SalonCheckin.Services.Ui;

/// <summary>
/// Shared WebView2 environment setup for portals hosted inside the kiosk.
/// Uses a persistent user-data folder so checkout sessions stay warm.
/// </summary>
public static class WebView2HostHelper
{
    /// <summary>
    /// Persistent WebView2 user-data folder for the given host name, created on demand
    /// under the local application data folder.
    /// </summary>
    public static string GetUserDataFolder(string? hostName)
    {
        // Invalid file-name characters become '_', so "a/b" and "a:b" share one folder.
        var safe = string.IsNullOrWhiteSpace(hostName) ? "default" : hostName.Trim();
        foreach (var c in Path.GetInvalidFileNameChars())
            safe = safe.Replace(c, '_');

        var root = Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            "SalonCheckin",
            "WebView2",
            safe);
        // CreateDirectory does nothing when the folder exists. Reusing the folder keeps cookies
        // and sessions across launches.
        Directory.CreateDirectory(root);

        return root;
    }

    /// <summary>
    /// A null browser folder uses the installed WebView2 runtime. Each host name gets its own
    /// profile folder.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateEnvironmentAsync(string? hostName)
        => CoreWebView2Environment.CreateAsync(null, GetUserDataFolder(hostName));
}
