/*
 * Immutable record for a license's enabled flag, optional expiry date, optional user limit and
 * plan.
 */
using System;

internal record LicenseDetails(bool IsEnabled, DateOnly? ExpiresOn, int? UserLimit, string Plan);
