using System;
using System.Collections.Generic;

/// <summary>
/// The licensing provider as the container hands it out; callers test it for the capability
/// interfaces they need (IDocumentSource, IItemLoader, IRequestHandler).
/// </summary>
internal interface IMessageBus
{
}

/// <summary>
/// A licence record as read from the licensing provider.
/// </summary>
internal interface LicenseInfo
{
    LicenseType GetLicenseType();
    DateTimeOffset? GetExpirationDate();
    bool IsValid();
    IDictionary<string, object> GetAdditionalProperties();
}

/// <summary>
/// Sent when the licence kind or state changes.
/// </summary>
internal sealed class LayoutPair
{
    private readonly LicenseType primary;
    private readonly ActivationState secondary;

    public LayoutPair(LicenseType primary, ActivationState secondary)
    {
        this.primary = primary;
        this.secondary = secondary;
    }

    public LicenseType GetPrimary() => primary;

    public ActivationState GetSecondary() => secondary;
}

/// <summary>
/// Asks the main window to maximize.
/// </summary>
internal sealed class Placeholder
{
}

/// <summary>
/// Passed to a dialog's closing handler: the button that closes it, and whether the close is
/// prevented.
/// </summary>
internal sealed class ClosingArgs
{
    private readonly CommandEntry? button;
    private bool shouldPrevent;

    public ClosingArgs(CommandEntry? button)
    {
        this.button = button;
    }

    public CommandEntry? GetButton() => button;

    public bool GetShouldPrevent() => shouldPrevent;

    public void SetShouldPrevent(bool value) => shouldPrevent = value;
}

/// <summary>
/// Carried by a trial request the licence server refused because the trial has been used up.
/// </summary>
internal sealed class ProcessingException : Exception
{
}

/// <summary>
/// Translation keys and file patterns of the licence dialog.
/// </summary>
internal static class K
{
    public const string AlternativeLicenseFilePattern = "*";
    public const string AlternativeLicenseFileType = nameof(AlternativeLicenseFileType);
    public const string LicenseActivatedDetails = nameof(LicenseActivatedDetails);
    public const string LicenseActivatedMessage = nameof(LicenseActivatedMessage);
    public const string LicenseActivatedTitle = nameof(LicenseActivatedTitle);
    public const string LicenseActivationFailed = nameof(LicenseActivationFailed);
    public const string LicenseActivationFailedDetails = nameof(LicenseActivationFailedDetails);
    public const string LicenseFilePattern = "*.lic";
    public const string LicenseFileType = nameof(LicenseFileType);
    public const string Licensing = nameof(Licensing);
    public const string SelectLicenseFile = nameof(SelectLicenseFile);
    public const string TrialActiveDescription = nameof(TrialActiveDescription);
    public const string TrialActiveMissingDateDescription = nameof(TrialActiveMissingDateDescription);
    public const string TrialCannotStart = nameof(TrialCannotStart);
    public const string TrialExpiredDescription = nameof(TrialExpiredDescription);
    public const string TrialExpiredMissingDateDescription = nameof(TrialExpiredMissingDateDescription);
    public const string UnexpectedError = nameof(UnexpectedError);
}
