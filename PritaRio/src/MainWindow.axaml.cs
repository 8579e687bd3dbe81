/*
 * Hosts the main view model in a themed window: it applies a purple color theme with a bubble
 * background, hands itself to the resolved window provider when that provider is a WindowHolder,
 * and subscribes to messenger messages that close, maximize or move it. As the window moves or
 * changes state, its position and maximized flag are copied into the view model's Left, Top and
 * IsMaximized. The view model is initialized when the window initializes or its DataContext
 * changes, and it is passed the closing event.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Messaging;
using DryIoc;
using Serilog;
using SukiUI.Controls;
using SukiUI.Enums;
using SukiUI.Models;

internal sealed partial class MainWindow : SukiWindow
{
    /// <summary>
    /// Resolved from the app host's container in the constructor and set only there.
    /// </summary>
    private readonly IWindowProvider windowProvider;

    public MainWindow()
    {
        RegisterMessages();
        InitializeComponent();

        // Builds an opaque two-color theme named "Purple", registers it with the shared SukiTheme
        // instance, then makes that same instance the active theme.
        var colorTheme = new SukiColorTheme("Purple", Color.FromArgb(255, 138, 150, 206), Color.FromArgb(255, 213, 120, 83));
        SukiUI.SukiTheme.GetInstance().AddColorTheme(colorTheme);
        SukiUI.SukiTheme.GetInstance().ChangeColorTheme(colorTheme);
        
        BackgroundStyle = SukiBackgroundStyle.Bubble;
        
        windowProvider = ShellApplication.GetAppHost().GetContainer().Resolve<IWindowProvider>();
        // Only a WindowHolder implementation is given this window; any other provider is left as
        // it is.
        if (windowProvider is WindowHolder windowHolder)
        {
            windowHolder.SetWindow(this);
        }

        PositionChanged += OnPositionChanged;
        PropertyChanged += OnPropertyChanged;
    }

    protected override async void OnInitialized()
    {
        base.OnInitialized();
        Log.Debug("MainView OnInitialized called");
        
        // Runs only if DataContext is already a MainWindowViewModel here; failures from
        // InitializeAsync are logged and rethrown.
        if (DataContext is MainWindowViewModel viewModel)
        {
            try
            {
                await viewModel.InitializeAsync();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to initialize the main window view model");
                throw;
            }
        }
    }

    protected override async void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        Log.Debug("MainView OnDataContextChanged called");
        
        // Each change of DataContext to a MainWindowViewModel calls InitializeAsync, so it can run
        // here as well as from OnInitialized.
        if (DataContext is MainWindowViewModel viewModel)
        {
            try
            {
                await viewModel.InitializeAsync();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to initialize the main window view model");
                throw;
            }
        }
    }

    private void RegisterMessages()
    {
        // Each message type maps to one action, and only MoveHost reads the message's content.
        WeakReferenceMessenger.Default.Register<NoOpMarker>(this, CloseHost);
        WeakReferenceMessenger.Default.Register<Placeholder>(this, MaximizeHost);
        WeakReferenceMessenger.Default.Register<IntPair>(this, MoveHost);
    }

    private void CloseHost(object recipient, NoOpMarker message)
    {
        Close();
    }

    private void MaximizeHost(object recipient, Placeholder message)
    {
        WindowState = WindowState.Maximized;
    }

    private void MoveHost(object recipient, IntPair message)
    {
        // The first value becomes X and the second Y, so a pair (100, 50) puts the window's
        // top-left corner at pixel x=100, y=50.
        Position = new PixelPoint(message.GetFirst(), message.GetSecond());
    }

    protected override async void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        if (DataContext is MainWindowViewModel viewModel)
        {
            await viewModel.OnClosingAsync(e);
        }
    }

    private void OnPositionChanged(object? sender, PixelPointEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            // Reads the window's current Position rather than the event args.
            viewModel.Left = Position.X;
            viewModel.Top = Position.Y;
        }
    }

    private void OnPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Only WindowState changes are handled; all other property changes are ignored.
        if (e.Property == WindowStateProperty)
        {
            if (DataContext is MainWindowViewModel viewModel)
            {
                // Any state but Maximized, such as Normal or Minimized, sets IsMaximized to false.
                viewModel.IsMaximized = WindowState == WindowState.Maximized;
            }
        }
    }
}
