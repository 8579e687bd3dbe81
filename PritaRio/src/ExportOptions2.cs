/*
 * Carries export settings: a timestamp, a boolean flag, a license type, required metadata and
 * format details. The accessors only read and write their backing fields, with no checks.
 */
using System;
using System.Collections.Generic;

internal class ExportOptions2 : ITimestamped
{
  private DateTimeOffset? timestamp;
  private bool isExpired;
  private LicenseType licenseType;

  public ExportOptions2()
  {
  }

  public DateTimeOffset? GetTimestamp() => timestamp;

  public void SetTimestamp(DateTimeOffset? value) => timestamp = value;

  public bool IsExpired() => isExpired;

  public void SetIsEnabled(bool value) => isExpired = value;

  public LicenseType GetLicenseType() => licenseType;

  public void SetLicenseType(LicenseType value) => licenseType = value;

  public required IReadOnlyDictionary<string, object> Metadata { get; init; }

  public FormatInfo Details { get; init; }
}
