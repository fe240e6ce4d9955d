/*
 * Plain data holders: one customer's acceptance of a policy version with its opt-in flags, and the
 * counters of a customer import.
 */
namespace SalonCheckin.Models;

/// <summary>One policy acceptance at the kiosk.</summary>
public sealed class PolicyConsentRecord
{
    public string Phone { get; set; } = string.Empty;
    public int PolicyVersion { get; set; }
    public DateTime AcceptedAtUtc { get; set; }
    public string MachineName { get; set; } = string.Empty;
    public bool AllowMarketingSms { get; set; }
    public bool AllowPhoto { get; set; }
    public bool AllowVoice { get; set; }
}

/// <summary>
/// Counts only; each starts at zero and nothing in this file changes them.
/// </summary>
public sealed class CustomerImportResult
{
    public int Added { get; set; }
    public int Updated { get; set; }
    public int Skipped { get; set; }
    public int Removed { get; set; }
}
