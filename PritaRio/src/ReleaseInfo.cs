/*
 * Mutable holder for two flags, a name, a minimum and maximum Version, a download URL and a
 * description, read and written through Get/Set pairs. Equals, ==, != and GetHashCode compare all
 * seven fields plus the exact type, so separate instances with the same values are equal. Because
 * every field has a setter, changing an instance already used as a dictionary key or set member
 * changes its hash. Clone copies the field references into a new instance, and ToString and
 * Deconstruct read through the getters.
 */
using System;
using System.Collections.Generic;

internal sealed class ReleaseInfo : System.IEquatable<ReleaseInfo>
{
    private bool isEnabled;

    private bool isDefault;

    private string name;

    private System.Version minVersion;

    private System.Version maxVersion;

    private string downloadUrl;

    private string description;

    public ReleaseInfo(bool isEnabled, bool isDefault, string name, System.Version minVersion, System.Version maxVersion, string downloadUrl, string description)
    {
        this.isEnabled = isEnabled;
        this.isDefault = isDefault;
        this.name = name;
        this.minVersion = minVersion;
        this.maxVersion = maxVersion;
        this.downloadUrl = downloadUrl;
        this.description = description;
    }

    /// <summary>
    /// Copies each field's value or reference, so a clone shares the same string and Version
    /// objects as the source.
    /// </summary>
    private ReleaseInfo(ReleaseInfo original)
    {
        isEnabled = original.isEnabled;
        isDefault = original.isDefault;
        name = original.name;
        minVersion = original.minVersion;
        maxVersion = original.maxVersion;
        downloadUrl = original.downloadUrl;
        description = original.description;
    }

    /// <summary>
    /// Type tag compared in Equals and mixed into GetHashCode; always ReleaseInfo here.
    /// </summary>
    private System.Type EqualityContract => typeof(ReleaseInfo);
    
    public bool GetIsEnabled()
    {
        return isEnabled;
    }
    
    public void SetIsEnabled(bool value)
    {
        isEnabled = value;
    }
    
    public bool GetIsDefault()
    {
        return isDefault;
    }
    
    public void SetIsDefault(bool value)
    {
        isDefault = value;
    }
    
    public string? GetName()
    {
        return name;
    }
    
    public void SetName(string? value)
    {
        // The setter accepts null despite the non-nullable field, so GetName and the other
        // string/Version getters can return null.
        name = value!;
    }
    
    public System.Version? GetMinVersion()
    {
        return minVersion;
    }
    
    public void SetMinVersion(System.Version? value)
    {
        minVersion = value!;
    }
    
    public System.Version? GetMaxVersion()
    {
        return maxVersion;
    }
    
    public void SetMaxVersion(System.Version? value)
    {
        maxVersion = value!;
    }
    
    public string? GetDownloadUrl()
    {
        return downloadUrl;
    }
    
    public void SetDownloadUrl(string? value)
    {
        downloadUrl = value!;
    }
    
    public string? GetDescription()
    {
        return description;
    }
    
    public void SetDescription(string? value)
    {
        description = value!;
    }

    public override string ToString()
    {
        // Output is two looked-up prefix strings, then the label = value pairs, a space and a
        // closing brace.
        System.Text.StringBuilder builder = new System.Text.StringBuilder(EmbeddedStrings.Lookup(-628533610));
        builder.Append(EmbeddedStrings.Lookup(-628535539));

        // PrintMembers always returns true, so the space before '}' is always added.
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }
        
        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException when the stack is close to exhaustion, before
        // any text is appended.
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        // The printed labels are these fixed literals, not the getter names, so ToString output
        // reads "isDirty = True, isTagged = ..." and so on.
        builder.Append("isDirty = ");
        builder.Append(GetIsEnabled().ToString());
        builder.Append(", isTagged = ");
        builder.Append(GetIsDefault().ToString());
        builder.Append(", tag = ");
        // Cast to object selects Append(object), which appends nothing for a null value, leaving
        // "tag = " with no value.
        builder.Append((object?)GetName());
        builder.Append(", assemblyVersion = ");
        builder.Append((object?)GetMinVersion());
        builder.Append(", assemblyFileVersion = ");
        builder.Append((object?)GetMaxVersion());
        builder.Append(", gitCommitSha = ");
        builder.Append((object?)GetDownloadUrl());
        builder.Append(", gitBranch = ");
        builder.Append((object?)GetDescription());
        return true;
    }

    public static bool operator !=(ReleaseInfo? left, ReleaseInfo? right)
    {
        return !(left == right);
    }

    public static bool operator ==(ReleaseInfo? left, ReleaseInfo? right)
    {
        // Reference equality covers two nulls; a null left with a non-null right is false, and
        // otherwise the field-wise Equals decides.
        return ReferenceEquals(left, right) || (left is not null && left.Equals(right));
    }

    public override int GetHashCode()
    {
        // Starts from the type's hash and, for each field in declaration order, multiplies the
        // running value by -1521134295 and adds that field's hash; null strings and Versions
        // contribute 0.
        return ((((((System.Collections.Generic.EqualityComparer<System.Type>.Default.GetHashCode(EqualityContract) * -1521134295 + System.Collections.Generic.EqualityComparer<bool>.Default.GetHashCode(isEnabled)) * -1521134295 + System.Collections.Generic.EqualityComparer<bool>.Default.GetHashCode(isDefault)) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(name!)) * -1521134295 + System.Collections.Generic.EqualityComparer<System.Version>.Default.GetHashCode(minVersion!)) * -1521134295 + System.Collections.Generic.EqualityComparer<System.Version>.Default.GetHashCode(maxVersion!)) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(downloadUrl!)) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(description!);
    }

    public override bool Equals(object? obj)
    {
        // Any object that is not a ReleaseInfo becomes null here, so the result is false.
        return Equals(obj as ReleaseInfo);
    }

    public bool Equals(ReleaseInfo? other)
    {
        // Strings compare ordinally and case-sensitively, and Versions compare component by
        // component, so "1.0" and "1.0.0" are not equal.
        return ReferenceEquals(this, other) || (other is not null && EqualityContract == other.EqualityContract && System.Collections.Generic.EqualityComparer<bool>.Default.Equals(isEnabled, other.isEnabled) && System.Collections.Generic.EqualityComparer<bool>.Default.Equals(isDefault, other.isDefault) && System.Collections.Generic.EqualityComparer<string>.Default.Equals(name, other.name) && System.Collections.Generic.EqualityComparer<System.Version>.Default.Equals(minVersion, other.minVersion) && System.Collections.Generic.EqualityComparer<System.Version>.Default.Equals(maxVersion, other.maxVersion) && System.Collections.Generic.EqualityComparer<string>.Default.Equals(downloadUrl, other.downloadUrl) && System.Collections.Generic.EqualityComparer<string>.Default.Equals(description, other.description));
    }
    
    public ReleaseInfo Clone()
    {
        // Only way to copy an instance, since the copy constructor is private.
        return new ReleaseInfo(this);
    }
    
    /// <summary>
    /// Lets callers write var (enabled, isDefault, name, min, max, url, desc) = info; to unpack all
    /// seven values in field order.
    /// </summary>
    public void Deconstruct(out bool isEnabled, out bool isDefault, out string? name, out System.Version? minVersion, out System.Version? maxVersion, out string? downloadUrl, out string? description)
    {
        isEnabled = GetIsEnabled();
        isDefault = GetIsDefault();
        name = GetName();
        minVersion = GetMinVersion();
        maxVersion = GetMaxVersion();
        downloadUrl = GetDownloadUrl();
        description = GetDescription();
    }
}
