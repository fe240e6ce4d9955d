/*
 * Stores the chosen camera index and name in the in-memory options and in the Kiosk section of
 * appsettings.json beside the executable. Other keys in the file are kept as they were.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SalonCheckin.Configuration;

/// <summary>Persists kiosk motion settings to appsettings.json (e.g. camera selection).</summary>
public static class MotionOptionsStore
{
    private static readonly JsonSerializerOptions JsonWrite = new() { WriteIndented = true };

    public static string AppSettingsPath { get; } = Path.Combine(AppContext.BaseDirectory, "appsettings.json");

    public static void SaveCamera(MotionOptions options, int index, string name)
    {
        options.MotionCameraIndex = Math.Max(0, index);
        options.MotionCameraName = (name ?? string.Empty).Trim();

        // Any read, parse or write failure is swallowed, but the options object still keeps the
        // new values.
        try
        {
            var root = File.Exists(AppSettingsPath)
                ? JsonNode.Parse(File.ReadAllText(AppSettingsPath)) ?? new JsonObject()
                : new JsonObject();

            // A file whose root is an array or scalar is left untouched.
            if (root is not JsonObject obj)
            {
                return;
            }

            var kiosk = obj["Kiosk"] as JsonObject ?? new JsonObject();
            kiosk["MotionCameraIndex"] = options.MotionCameraIndex;
            kiosk["MotionCameraName"] = options.MotionCameraName;
            obj["Kiosk"] = kiosk;
            File.WriteAllText(AppSettingsPath, obj.ToJsonString(JsonWrite));
        }
        catch
        {
        }
    }
}
