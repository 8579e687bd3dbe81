/*
 * Resolves a type named by an embedded string once, when the class is first used, and caches
 * whether it loaded; any exception counts as absent.
 */
using System;

internal static class FeatureProbe
{
    private static readonly bool isPresent;

    static FeatureProbe()
    {
        try
        {
            isPresent = Type.GetType(EmbeddedStrings.Lookup(-628543697)) != null;
        }
        catch
        {
            isPresent = false;
        }
    }

    public static bool IsPresent()
    {
        return isPresent;
    }
}
