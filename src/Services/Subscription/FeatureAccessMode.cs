/*
 * Access levels with fixed numbers; Denied is zero and so the default.
 */
namespace SalonCheckin.Services.Subscription;

public enum FeatureAccessMode
{
    Denied = 0,
    ReadOnly = 1,
    Full = 2
}
