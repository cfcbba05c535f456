using System;

/// <summary>
/// Represents the entitlement granted by a license.
/// </summary>
internal record LicenseEntitlement(bool IsEnabled, DateOnly? ExpiryDate, int? MaxSeats, string? Tier);
