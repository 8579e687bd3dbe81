/*
 * Avalonia dashboard control whose trial-banner handler broadcasts a message instead of acting
 * directly.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.Messaging;

internal sealed partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();
    }

    private async void OnTrialBannerPressed(object sender, RoutedEventArgs e)
    {
        // Any recipients registered for ValueRecord on the shared default messenger handle it, so
        // the view needs no reference to them.
        WeakReferenceMessenger.Default.Send(new ValueRecord());
    }
}
