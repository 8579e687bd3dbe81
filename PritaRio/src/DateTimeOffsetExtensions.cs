/*
 * Checks whether a DateTimeOffset's offset equals the local zone's base UTC offset, which ignores
 * daylight saving.
 */
using System;

internal static class DateTimeOffsetExtensions
{
    public static bool IsLocalOffset(this DateTimeOffset dateTimeOffset)
    {
        return dateTimeOffset.Offset == TimeZoneInfo.Local.BaseUtcOffset;
    }
}
