namespace SalonCheckin.Services.Subscription;

/// <summary>One check-in plan tier of <see cref="CheckinPlanCatalog"/>.</summary>
public sealed record CheckinPlanDefinition(string Key, decimal MonthlyPrice, int DevicesAllowed, bool UnlimitedDevices);
