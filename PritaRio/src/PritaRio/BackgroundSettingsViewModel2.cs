/*
 * Keeps background and highlight settings as observable properties and asks the owner to reprocess
 * whenever any of the listed settings changes. Each change handler calls ProcessAsync with a null
 * request, which forwards to Owner.AttachSource only when an owner has been set. The mode index is
 * turned into three mutually exclusive flags before that call.
 */
#pragma warning disable IL2026, IL3050

using System;
using System.Threading.Tasks;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using SukiUI;
using SukiUI.Extensions;

namespace PritaRio;

internal sealed partial class BackgroundSettingsViewModel2 : ObservableModel, IOwnerHolder {
    /// <summary>
    /// Stays null until Owner is assigned; until then every change handler returns without any
    /// reprocessing.
    /// </summary>
    private IOwnerSource owner;
    [ObservableProperty] public partial bool IsSourceBackgroundMode { get; set; }
    [ObservableProperty] public partial bool IsTransparentBackgroundMode { get; set; }
    /// <summary>
    /// Index 0 selects colour mode, 1 source mode and 2 transparent mode; any other value clears
    /// all three flags.
    /// </summary>
    [ObservableProperty] public partial int SelectedBackgroundModeIndex { get; set; }
    [ObservableProperty] public partial int SelectedBackgroundSourceIndex { get; set; }
    [ObservableProperty] public partial Color? BackgroundColor { get; set; } = Colors.Black;
    [ObservableProperty] public partial bool IsColorBackgroundMode { get; set; } = true;
    /// <summary>
    /// Starts at 100 and may be null.
    /// </summary>
    [ObservableProperty] public partial double? SourceBackgroundGrayPercent { get; set; } = 100d;
    [ObservableProperty] public partial bool Highlight { get; set; } = true;
    [ObservableProperty] public partial Color? HighlightColor { get; set; } = Colors.Magenta.WithAlpha(0.55);
    [ObservableProperty] public partial Color? HighlightBackgroundColor { get; set; } = Colors.Magenta.WithAlpha(0.25);
    [ObservableProperty] public partial double Tolerance { get; set; } = 10d;

    public IOwnerSource Owner { get => owner; set => owner = value; }

    /// <summary>
    /// Any exception from the reprocess is caught and dropped, so an owner failure does not escape
    /// this handler.
    /// </summary>
    async partial void OnHighlightChanged(bool oldValue, bool newValue) {
        try {
            await ProcessAsync(null);
        } catch (Exception) {
        }
    }

    async partial void OnHighlightColorChanged(Color? oldValue, Color? newValue) {
        try {
            await ProcessAsync(null);
        } catch (Exception) {
        }
    }

    async partial void OnHighlightBackgroundColorChanged(Color? oldValue, Color? newValue) {
        try {
            await ProcessAsync(null);
        } catch (Exception) {
        }
    }

    async partial void OnToleranceChanged(double oldValue, double newValue) {
        try {
            await ProcessAsync(null);
        } catch (Exception) {
        }
    }

    /// <summary>
    /// Unlike the highlight and tolerance handlers, this one has no catch around the reprocess.
    /// </summary>
    async partial void OnBackgroundColorChanged(Color? oldValue, Color? newValue) => await ProcessAsync(null);

    /// <summary>
    /// For example, setting the index to 1 sets IsSourceBackgroundMode true and the other two flags
    /// false. The owner is then called once, after all three flags hold their new values.
    /// </summary>
    async partial void OnSelectedBackgroundModeIndexChanged(int oldValue, int newValue) {
        switch (newValue) {
            case 0:
                IsColorBackgroundMode = true;
                IsSourceBackgroundMode = false;
                IsTransparentBackgroundMode = false;
                break;
            case 1:
                IsColorBackgroundMode = false;
                IsSourceBackgroundMode = true;
                IsTransparentBackgroundMode = false;
                break;
            case 2:
                IsColorBackgroundMode = false;
                IsSourceBackgroundMode = false;
                IsTransparentBackgroundMode = true;
                break;
            default:
                IsColorBackgroundMode = false;
                IsSourceBackgroundMode = false;
                IsTransparentBackgroundMode = false;
                break;
        }
        await ProcessAsync(null);
    }

    async partial void OnSelectedBackgroundSourceIndexChanged(int oldValue, int newValue) => await ProcessAsync(null);
    async partial void OnSourceBackgroundGrayPercentChanged(double? oldValue, double? newValue) => await ProcessAsync(null);
    /// <summary>
    /// Every caller in this class passes null as the request.
    /// </summary>
    protected async Task ProcessAsync(IDocumentItem request) {
        if (Owner == null) return;
        await Owner.AttachSource(request);
    }
}
