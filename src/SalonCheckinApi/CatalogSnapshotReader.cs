/*
 * Looks for a cached salon catalog JSON file and returns the first one that parses, holds at least
 * one category, service, technician or upsell, and belongs to the requested salon. Paths come in a
 * fixed order: the salon-specific names under common application data, the public folder and local
 * application data, then the generic catalog-snapshot.json in those same three folders. A file
 * that cannot be read or parsed is skipped. The same path list, built with no salon id, also
 * yields a tech-photos folder next to each snapshot location.
 */
using System.IO;
using System.Text.Json;
using SalonCheckin.Helpers;
using SalonCheckin.Services;

namespace SalonCheckin.SalonCheckinApi;

internal static class CatalogSnapshotReader
{
    /// <summary>
    /// Case-insensitive matching lets camelCase and PascalCase keys both bind.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    public static CloudSalonProfileDto? TryRead(string expectedSalonId, string? expectedPhone = null)
    {
        if (string.IsNullOrWhiteSpace(expectedSalonId))
            return null;

        foreach (var path in CandidatePaths(expectedSalonId))
        {
            try
            {
                if (!File.Exists(path))
                    continue;
                var dto = JsonSerializer.Deserialize<CloudSalonProfileDto>(File.ReadAllText(path), Json);
                if (dto is null)
                    continue;
                // A file whose four lists are all null or empty counts as unusable. Skipping it
                // means an empty salon-specific file does not hide a filled generic one further
                // down the list.
                if ((dto.Categories?.Count ?? 0) == 0 && (dto.Services?.Count ?? 0) == 0
                    && (dto.Technicians?.Count ?? 0) == 0 && (dto.Upsells?.Count ?? 0) == 0)
                    continue;
                if (!SalonTenant.CatalogBelongsToSalon(dto.SalonId, dto.SalonPhone, expectedSalonId, expectedPhone))
                    continue;

                return dto;
            }
            catch
            {
                // bỏ qua file hỏng và thử đường dẫn kế
            }
        }

        return null;
    }

    internal static IEnumerable<string> PhotoDirectoryCandidates()
    {
        foreach (var path in CandidatePaths())
        {
            // Only the directory is derived. Whether it exists is not checked, and the caller must
            // test it.
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(dir))
                yield return Path.Combine(dir, "tech-photos");
        }
    }

    private static IEnumerable<string> CandidatePaths(string? salonId = null)
    {
        var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var pub = Environment.GetEnvironmentVariable("PUBLIC");
        // When the PUBLIC variable is unset, the path falls back to the usual shared user folder.
        if (string.IsNullOrWhiteSpace(pub))
            pub = @"C:\Users\Public";

        var safeId = SalonTenant.FileSafeId(salonId);
        if (safeId.Length > 0)
        {
            yield return Path.Combine(programData, @"bradeFen", $"catalog-snapshot-{safeId}.json");
            yield return Path.Combine(pub, @"bradeFen", $"catalog-snapshot-{safeId}.json");
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"SalonManagement", $"catalog-snapshot-{safeId}.json");
        }

        yield return Path.Combine(programData, @"bradeFen", @"catalog-snapshot.json");
        yield return Path.Combine(pub, @"bradeFen", @"catalog-snapshot.json");
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"SalonManagement", @"catalog-snapshot.json");
    }
}
