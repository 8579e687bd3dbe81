/*
 * Holds a titled list of image items with a selected item and an optional count, and runs an
 * inline rename. StartRename copies the title into an edit buffer, and EndRename writes it back or
 * CancelRename drops it. Each step returns early while CanRename is false.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

internal sealed partial class ClusterListViewModel : ObservableModel
{
    private RelayCommand? _cancelRenameClusterCommand;

    private RelayCommand? _endRenameClusterCommand;

    private RelayCommand? _renameClusterCommand;

    [ObservableProperty]
    private bool _canRename = true;

    [ObservableProperty]
    private int? _count;

    [ObservableProperty]
    private bool _isRenaming;

    [ObservableProperty]
    private ObservableCollection<ImageItemViewModel3> _items = new();

    [ObservableProperty]
    private ImageItemViewModel3? _selectedItem;

    [ObservableProperty]
    private string? _title;

    [ObservableProperty]
    private string? _titleEdit;

    /// <summary>
    /// Each command is built on first read and then reused; without a can-execute check, the
    /// CanRename guard in the method is what stops it.
    /// </summary>
    public IRelayCommand CancelRenameClusterCommand => _cancelRenameClusterCommand ??= new RelayCommand(CancelRename);

    public IRelayCommand EndRenameClusterCommand => _endRenameClusterCommand ??= new RelayCommand(EndRename);

    public IRelayCommand RenameClusterCommand => _renameClusterCommand ??= new RelayCommand(StartRename);

    public void CancelRename()
    {
        if (!CanRename)
        {
            return;
        }

        IsRenaming = false;
        TitleEdit = null;
    }

    public void EndRename()
    {
        if (!CanRename)
        {
            return;
        }

        // Takes the buffer as is, so a null buffer gives a null title.
        Title = TitleEdit;
        IsRenaming = false;
        TitleEdit = null;
    }

    public void StartRename()
    {
        if (!CanRename)
        {
            return;
        }

        // Edits go to a copy, so Title keeps its value until EndRename.
        TitleEdit = Title;
        IsRenaming = true;
    }
}
