/*
 * Lets a TreeView act as both a drag source and a drop target, driven by attached properties and
 * by commands the view model supplies. A press on a TreeViewItem records the item, the press
 * arguments and the position. A later pointer move past a 10-pixel threshold asks DragBeginCommand
 * for a label and payload, wraps them as JSON text keyed by DragKey, and starts the platform drag.
 * On the receiving side, enter, over and drop handlers decode that text back into PayloadData and
 * pass a DragContext to the matching command. DragOver results set the allowed effects and the
 * Before/After/Inside style classes on items. A drop made with the secondary button is held in
 * IsDragging and CurrentDragArgs until the next pointer move, which runs DragStartCommand and can
 * show a context menu.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

#pragma warning disable IDE0060
#pragma warning disable CA1806
#pragma warning disable CA1861

internal sealed partial class TreeViewDragDropBehavior : AvaloniaObject {
    #region Treeview Drag and drop selector

    /// <summary>
    /// Tag written into outgoing payloads and matched against incoming ones. When null or empty, no
    /// payload is created or read, so no drag can start and drop commands receive null data.
    /// </summary>
    public static readonly AttachedProperty<string?> DragKey = AvaloniaProperty.RegisterAttached<TreeViewDragDropBehavior, Interactive, string?>("DragDropFormat");
    /// <summary>
    /// Switching this on or off attaches or detaches the four pointer handlers through the class
    /// handler in InitializeClassHandlers.
    /// </summary>
    public static readonly AttachedProperty<bool> IsPointerDragEnabled = AvaloniaProperty.RegisterAttached<TreeViewDragDropBehavior, Interactive, bool>("EnableDragdropFileTreeview");
    /// <summary>
    /// The TreeViewItem under the last press. It is set by OnPointerPressed and cleared on release,
    /// capture loss, pointer movement with no button held, and a primary drop.
    /// </summary>
    public static readonly AttachedProperty<TreeViewItem?> DragSourceItem = AvaloniaProperty.RegisterAttached<TreeViewDragDropBehavior, Interactive, TreeViewItem?>("DraggedItem");
    /// <summary>
    /// Arguments of the press that may start a drag. They are kept because DoDragDropAsync has to
    /// be given a pointer-pressed event, and the drag begins later, from a move.
    /// </summary>
    public static readonly AttachedProperty<PointerPressedEventArgs?> PendingPressArgs = AvaloniaProperty.RegisterAttached<TreeViewDragDropBehavior, Interactive, PointerPressedEventArgs?>("PointerPressFault");
    /// <summary>
    /// Press location relative to the TreeView, used as the origin for the drag threshold in
    /// OnPointerMovedAsync.
    /// </summary>
    public static readonly AttachedProperty<Point?> PressPosition = AvaloniaProperty.RegisterAttached<TreeViewDragDropBehavior, Interactive, Point?>("DragStartPoint");
    /// <summary>
    /// Switching this on or off sets AllowDrop and attaches or detaches the drag-enter, drag-over
    /// and drop handlers.
    /// </summary>
    public static readonly AttachedProperty<bool> IsDropEnabled = AvaloniaProperty.RegisterAttached<TreeViewDragDropBehavior, Interactive, bool>("EnableDragEvents");
    public static readonly AttachedProperty<bool> IsDragSourceEnabled = AvaloniaProperty.RegisterAttached<TreeViewDragDropBehavior, Interactive, bool>(EmbeddedStrings.Lookup(-628534877));
    /// <summary>
    /// Drop arguments saved by a secondary-button drop, so that the next pointer move can process
    /// them.
    /// </summary>
    public static readonly AttachedProperty<DragEventArgs?> CurrentDragArgs = AvaloniaProperty.RegisterAttached<TreeViewDragDropBehavior, Interactive, DragEventArgs?>("CurrentDragEvent");
    /// <summary>
    /// Run on each drag enter, together with DragEnterItemCommand, with a DragContext built from
    /// the event.
    /// </summary>
    public static readonly AttachedProperty<ICommand?> DragEnterCommand = AvaloniaProperty.RegisterAttached<TreeViewDragDropBehavior, Interactive, ICommand?>(EmbeddedStrings.Lookup(-628534810));
    /// <summary>
    /// Second command run on drag enter. Its handler is registered on the same routed event as
    /// DragEnterCommand's.
    /// </summary>
    public static readonly AttachedProperty<ICommand?> DragEnterItemCommand = AvaloniaProperty.RegisterAttached<TreeViewDragDropBehavior, Interactive, ICommand?>(EmbeddedStrings.Lookup(-628535023));
    /// <summary>
    /// Run first on every drag-over event. It does not affect the drag effects.
    /// </summary>
    public static readonly AttachedProperty<ICommand?> DragOverCommand = AvaloniaProperty.RegisterAttached<TreeViewDragDropBehavior, Interactive, ICommand?>("FilesDragOverCommand");
    /// <summary>
    /// Run on a primary-button drop only. Secondary drops go to DragStartCommand instead.
    /// </summary>
    public static readonly AttachedProperty<ICommand?> DropCommand = AvaloniaProperty.RegisterAttached<TreeViewDragDropBehavior, Interactive, ICommand?>("DragDropFilesCommand");
    /// <summary>
    /// Run on the pointer move that follows a secondary-button drop. A
    /// List&lt;MenuItemViewModel&gt; left in the context's extra value is shown as a menu.
    /// </summary>
    public static readonly AttachedProperty<ICommand?> DragStartCommand = AvaloniaProperty.RegisterAttached<TreeViewDragDropBehavior, Interactive, ICommand?>("CheckDraggedFilesCommand");
    /// <summary>
    /// True between a secondary-button drop and the next pointer move, which consumes
    /// CurrentDragArgs.
    /// </summary>
    public static readonly AttachedProperty<bool> IsDragging = AvaloniaProperty.RegisterAttached<TreeViewDragDropBehavior, Interactive, bool>("IsDropBlocked");
    /// <summary>
    /// Receives an empty PayloadRecord when a drag is about to start, and must fill in its label
    /// and payload for the drag to go ahead.
    /// </summary>
    public static readonly AttachedProperty<ICommand?> DragBeginCommand = AvaloniaProperty.RegisterAttached<TreeViewDragDropBehavior, Interactive, ICommand?>(EmbeddedStrings.Lookup(-628534943));
    /// <summary>
    /// Run on every drag-over event after DragOverCommand. An extra value of true accepts the drop;
    /// any other value sets the effects to None.
    /// </summary>
    public static readonly AttachedProperty<ICommand?> DropCompletedCommand = AvaloniaProperty.RegisterAttached<TreeViewDragDropBehavior, Interactive, ICommand?>(EmbeddedStrings.Lookup(-628534644));

    /// <summary>
    /// Reading any of the static property fields first runs the type initializer, so the change
    /// handlers are in place before the first SetValue raises a change.
    /// </summary>
    static TreeViewDragDropBehavior() => InitializeClassHandlers();

    public static void InitializeClassHandlers() {
        // The handler accepts any Control, but every pointer handler below casts the sender to
        // TreeView and does nothing for other controls.
        IsPointerDragEnabled.Changed.AddClassHandler<AvaloniaObject>((b, o) => {
            if (b is not Control control) {
                return;
            }

            if (o.NewValue is true) {
                control.AddHandler(InputElement.PointerCaptureLostEvent, OnPointerCaptureLost);
                control.AddHandler(InputElement.PointerMovedEvent, OnPointerMovedAsync);
                // handledEventsToo is true so that press and release are still seen after the
                // TreeViewItem has handled them, for example for selection.
                control.AddHandler(InputElement.PointerPressedEvent, OnPointerPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
                control.AddHandler(InputElement.PointerReleasedEvent, OnPointerReleased, RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
            } else if (o.NewValue is false) {
                control.RemoveHandler(InputElement.PointerCaptureLostEvent, OnPointerCaptureLost);
                control.RemoveHandler(InputElement.PointerMovedEvent, OnPointerMovedAsync);
                control.RemoveHandler(InputElement.PointerPressedEvent, OnPointerPressed);
                control.RemoveHandler(InputElement.PointerReleasedEvent, OnPointerReleased);
            }
        });

        IsDropEnabled.Changed.AddClassHandler<AvaloniaObject>((b, o) => {
            if (b is not Control control) {
                return;
            }

            if (o.NewValue is true) {
                // AllowDrop must be true for the platform to route drag events to the control at
                // all.
                control.SetValue(DragDrop.AllowDropProperty, true);
                control.AddHandler(DragDrop.DragEnterEvent, OnDragEnter);
                // Two handlers on the same DragEnter event, each reading the payload itself and
                // running its own command.
                control.AddHandler(DragDrop.DragEnterEvent, OnDragEnterItem);
                control.AddHandler(DragDrop.DragOverEvent, OnDragOver);
                control.AddHandler(DragDrop.DropEvent, OnDrop);
            } else if (o.NewValue is false) {
                control.SetValue(DragDrop.AllowDropProperty, false);
                control.RemoveHandler(DragDrop.DragEnterEvent, OnDragEnter);
                control.RemoveHandler(DragDrop.DragEnterEvent, OnDragEnterItem);
                control.RemoveHandler(DragDrop.DragOverEvent, OnDragOver);
                control.RemoveHandler(DragDrop.DropEvent, OnDrop);
            }
        });
    }

    public static void SetDragKey(Interactive element, string? value) => element.SetValue(DragKey, value);
    public static string? GetDragKey(Interactive element) => element.GetValue(DragKey);

    public static void SetIsPointerDragEnabled(Interactive element, bool value) => element.SetValue(IsPointerDragEnabled, value);
    public static bool GetIsPointerDragEnabled(Interactive element) => element.GetValue(IsPointerDragEnabled);

    public static void SetDragSourceItem(Interactive element, TreeViewItem? value) => element.SetValue(DragSourceItem, value);
    public static TreeViewItem? GetDragSourceItem(Interactive element) => element.GetValue(DragSourceItem);

    public static void SetPendingPressArgs(Interactive element, PointerPressedEventArgs? value) => element.SetValue(PendingPressArgs, value);
    public static PointerPressedEventArgs? GetPendingPressArgs(Interactive element) => element.GetValue(PendingPressArgs);

    public static void SetPressPosition(Interactive element, Point? value) => element.SetValue(PressPosition, value);
    public static Point? GetPressPosition(Interactive element) => element.GetValue(PressPosition);

    public static void SetIsDropEnabled(Interactive element, bool value) => element.SetValue(IsDropEnabled, value);
    public static bool GetIsDropEnabled(Interactive element) => element.GetValue(IsDropEnabled);

    public static void SetIsDragSourceEnabled(Interactive element, bool value) => element.SetValue(IsDragSourceEnabled, value);
    public static bool GetIsDragSourceEnabled(Interactive element) => element.GetValue(IsDragSourceEnabled);

    public static void SetCurrentDragArgs(Interactive element, DragEventArgs? value) => element.SetValue(CurrentDragArgs, value);
    public static DragEventArgs? GetCurrentDragArgs(Interactive element) => element.GetValue(CurrentDragArgs);

    public static void SetDragEnterCommand(Interactive element, ICommand? value) => element.SetValue(DragEnterCommand, value);
    public static ICommand? GetDragEnterCommand(Interactive element) => element.GetValue(DragEnterCommand);

    public static void SetDragEnterItemCommand(Interactive element, ICommand? value) => element.SetValue(DragEnterItemCommand, value);
    public static ICommand? GetDragEnterItemCommand(Interactive element) => element.GetValue(DragEnterItemCommand);

    public static void SetDragOverCommand(Interactive element, ICommand? value) => element.SetValue(DragOverCommand, value);
    public static ICommand? GetDragOverCommand(Interactive element) => element.GetValue(DragOverCommand);

    public static void SetDropCommand(Interactive element, ICommand? value) => element.SetValue(DropCommand, value);
    public static ICommand? GetDropCommand(Interactive element) => element.GetValue(DropCommand);

    public static void SetDragStartCommand(Interactive element, ICommand? value) => element.SetValue(DragStartCommand, value);
    public static ICommand? GetDragStartCommand(Interactive element) => element.GetValue(DragStartCommand);

    public static void SetIsDragging(Interactive element, bool value) => element.SetValue(IsDragging, value);
    public static bool GetIsDragging(Interactive element) => element.GetValue(IsDragging);

    public static void SetDragBeginCommand(Interactive element, ICommand? value) => element.SetValue(DragBeginCommand, value);
    public static ICommand? GetDragBeginCommand(Interactive element) => element.GetValue(DragBeginCommand);

    public static void SetDropCompletedCommand(Interactive element, ICommand? value) => element.SetValue(DropCompletedCommand, value);
    public static ICommand? GetDropCompletedCommand(Interactive element) => element.GetValue(DropCompletedCommand);

    /// <summary>
    /// Started from OnPointerMovedAsync with the stored press arguments. Because it is async void,
    /// any exception is caught and logged here and never reaches the caller.
    /// </summary>
    public static async void BeginDragAsync(TreeView treeView, PointerPressedEventArgs e) {
        try {
            if (!GetIsPointerDragEnabled(treeView)) {
                return;
            }

            var command = GetDragBeginCommand(treeView);

            if (command is null) {
                return;
            }

            // The command fills this record. Only after it has run are the label and payload read
            // back.
            var record = new PayloadRecord();

            if (!command.CanExecute(record)) {
                return;
            }

            await CommandExtensions.ExecuteCommandAsync(command, record);

            // A command that leaves either the label or the payload null cancels the drag without
            // raising an error.
            if (record.GetLabel() is null || record.GetPayload() is null) {
                return;
            }

            // The point is taken from the original press arguments, so IsSecondaryButton records
            // the button that was held at press time.
            var point = e.GetCurrentPoint(treeView);
            var payload = new PayloadData {
                Data = record.GetPayload(),
                Format = record.GetLabel(),
                IsSecondaryButton = point.Properties.IsRightButtonPressed
            };

            var dataTransfer = await CreateDataTransferAsync(treeView, payload, default);

            if (dataTransfer is null) {
                return;
            }

            // All three effects are offered. The target's DragOver and Drop handlers narrow them
            // based on the payload and the key modifiers.
            await DragDrop.DoDragDropAsync(e, dataTransfer, DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link);
        } catch (Exception) {
            Serilog.Log.Debug(EmbeddedStrings.Lookup(-628531445));
        }
    }

    /// <summary>
    /// Losing capture clears the item and the position. OnPointerMovedAsync needs both, so no drag
    /// can start from this press afterwards.
    /// </summary>
    public static void OnPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e) {
        var treeView = sender as TreeView;

        try {
            if (treeView is null) {
                return;
            }

            SetDragSourceItem(treeView, null);
            SetPressPosition(treeView, null);
        } catch (Exception) {
            Serilog.Log.Debug("Did not update node (CaptureLost)");
        }
    }

    /// <summary>
    /// Takes one of two paths. If a secondary drop is pending, it is finished here; otherwise the
    /// move is checked against the recorded press to see whether a drag should start.
    /// </summary>
    public static async void OnPointerMovedAsync(object? sender, PointerEventArgs e) {
        var treeView = sender as TreeView;

        try {
            if (treeView is null) {
                return;
            }

            // Both flags are set only in OnDrop's finally block, after a secondary-button drop.
            if (GetIsDropEnabled(treeView) && GetIsDragging(treeView)) {
                var args = GetCurrentDragArgs(treeView);
                // The pending state is cleared before any await, so a second move arriving during
                // the awaits below takes the other branch and the drop is not processed twice.
                SetIsDragging(treeView, false);
                SetCurrentDragArgs(treeView, null);

                if (args is null) {
                    return;
                }

                SetCurrentDragArgs(treeView, null);

                var command = GetDragStartCommand(treeView);

                if (command is not null) {
                    var tuple = GetDraggedItems(args);
                    var target = tuple.Item1;
                    var position = tuple.Item2;
                    // The payload is read again from the stored drop arguments, so DragKey must
                    // still match the key that was used when the drag began.
                    var payload = await ReadDragPayloadAsync(treeView, args, default);

                    if (payload is not null && target is not null) {
                        var context = new DragContext<byte[], TreeViewItem>(args, payload.Data, target, position, payload.IsSecondaryButton);

                        if (command.CanExecute(context)) {
                            await CommandExtensions.ExecuteCommandAsync(command, context);

                            // Only a command that leaves a menu list in the context's extra value
                            // causes a menu to be shown at the target item.
                            if (context.GetExtra() is List<MenuItemViewModel> items) {
                                ShowContextMenu(treeView, target, items);
                            }
                        }
                    }
                }
            } else {
                var point = e.GetCurrentPoint(treeView);

                // With no button held, no press or drag can be in progress, so all five state
                // values are reset.
                if (!point.Properties.IsLeftButtonPressed && !point.Properties.IsRightButtonPressed) {
                    SetIsDragging(treeView, false);
                    SetCurrentDragArgs(treeView, null);
                    SetDragSourceItem(treeView, null);
                    SetPendingPressArgs(treeView, null);
                    SetPressPosition(treeView, null);
                    return;
                }

                // A drag needs a recorded press, a press position and a source item, which means
                // the press landed on a TreeViewItem.
                if (GetIsPointerDragEnabled(treeView) && GetPendingPressArgs(treeView) is { } pressArgs && GetPressPosition(treeView) is { } pressPosition && GetDragSourceItem(treeView) is not null) {
                    var delta = e.GetPosition(treeView) - pressPosition;

                    // Either axis counts. For example, a press at (100,50) and a move to (108,61)
                    // gives a Y delta of 11 and starts a drag; a move to (109,59) does not.
                    if (Math.Abs(delta.X) > 10 || Math.Abs(delta.Y) > 10) {
                        // Clearing the press arguments first means later moves during the same
                        // press fail the check above, so each press starts at most one drag.
                        SetPendingPressArgs(treeView, null);
                        BeginDragAsync(treeView, pressArgs);
                    }
                }
            }
        } catch (Exception) {
            Serilog.Log.Debug(EmbeddedStrings.Lookup(-628535061));
        }
    }

    public static void OnPointerPressed(object? sender, PointerPressedEventArgs e) {
        var treeView = sender as TreeView;

        try {
            if (treeView is null || !GetIsPointerDragEnabled(treeView)) {
                return;
            }

            var position = e.GetPosition(treeView);
            // The hit test returns the deepest element under the pointer. The loop then climbs
            // visual parents until it reaches the TreeViewItem that contains it.
            var visual = treeView.InputHitTest(position) as Visual;

            while (visual is not null && visual is not TreeViewItem) {
                visual = visual is Control control ? control.GetVisualParent() : null;
            }

            // A press on empty tree space, with no TreeViewItem above the hit element, leaves the
            // earlier state unchanged.
            if (visual is TreeViewItem item) {
                SetDragSourceItem(treeView, item);
                SetPendingPressArgs(treeView, e);
                SetPressPosition(treeView, position);
            }
        } catch (Exception) {
            Serilog.Log.Debug("Did not update node (StartPress)");
        }
    }

    public static void OnPointerReleased(object? sender, PointerReleasedEventArgs e) {
        var treeView = sender as TreeView;

        try {
            if (treeView is null || !GetIsPointerDragEnabled(treeView)) {
                return;
            }

            // A press followed by a release without crossing the move threshold never reaches
            // BeginDragAsync, because the state is cleared here.
            SetDragSourceItem(treeView, null);
            SetPendingPressArgs(treeView, null);
            SetPressPosition(treeView, null);
        } catch (Exception) {
            Serilog.Log.Debug("Did not update node (PointerReleased)");
        }
    }

    public static void ShowContextMenu(TreeView treeView, TreeViewItem target, List<MenuItemViewModel> entries) {
        var contextMenu = new ContextMenu();

        // A transient flyout positioned at the pointer hosts the ContextMenu, so the menu closes
        // when the user clicks elsewhere.
        var flyout = new Flyout {
            Placement = PlacementMode.Pointer,
            ShowMode = FlyoutShowMode.Transient,
            PlacementGravity = Avalonia.Controls.Primitives.PopupPositioning.PopupGravity.TopLeft,
            PlacementAnchor = Avalonia.Controls.Primitives.PopupPositioning.PopupAnchor.TopLeft,
            Content = contextMenu,
        };

        var itemTemps = new List<MenuItem>();

        foreach (var entry in entries) {
            var item = new MenuItem {
                Command = new CommunityToolkit.Mvvm.Input.RelayCommand(async () => {
                    if (entry.Command is not null && entry.Command.CanExecute(entry.CommandParameter)) {
                        await CommandExtensions.ExecuteCommandAsync(entry.Command, entry.CommandParameter);
                    }

                    flyout.Hide();
                }),
                Header = entry.Text ?? LocalizationManager.GetDefaultInstance().GetOrDefault(entry.TextResKey, null)
            };

            itemTemps.Add(item);
        }

        contextMenu.ItemsSource = itemTemps;
        // The second argument places the flyout at the pointer position, anchored to the target
        // item.
        flyout.ShowAt(target, true);
    }

    /// <summary>
    /// Returns null when there is no DragKey, no text, text that is not JSON, a tag that does not
    /// match, no contents property, or empty contents. Drags from other sources therefore produce
    /// null here rather than an error.
    /// </summary>
    public static async Task<PayloadData?> ReadDragPayloadAsync(TreeView tree, DragEventArgs e, CancellationToken cancellationToken) {
        var key = GetDragKey(tree);

        if (string.IsNullOrEmpty(key)) {
            return null;
        }

        string? jsonPayload;

        // Async transfers are read asynchronously; other transfers are read synchronously through
        // the extension method.
        if (e.DataTransfer is IAsyncDataTransfer asyncDataTransfer) {
            jsonPayload = await asyncDataTransfer.TryGetTextAsync();
        } else {
            jsonPayload = DataTransferExtensions.TryGetText(e.DataTransfer);
        }

        if (string.IsNullOrWhiteSpace(jsonPayload)) {
            return null;
        }

        PayloadData? record = null;
        JsonDocument document;

        try {
            // Malformed JSON is not an error here. It only means the drag came from somewhere
            // else.
            document = JsonDocument.Parse(jsonPayload);
        } catch {
            return null;
        }

        using (document) {
            var root = document.RootElement;

            // The tag is compared ignoring case, so a DragKey of "Nodes" accepts a tag of "nodes".
            // A tag that is not a string throws from GetString, and the exception propagates to
            // the calling handler's catch block.
            if (root.TryGetProperty("tag", out var tagElement) && string.Equals(tagElement.GetString(), key, StringComparison.OrdinalIgnoreCase)
                && root.TryGetProperty("contents", out var contentsElement)) {
                // Contents that are not valid base64 throw here rather than returning null, and
                // the exception is caught by the calling event handler.
                var barray = contentsElement.GetBytesFromBase64();

                if (barray is not null && barray.Length != 0) {
                    // The decoded bytes are the UTF-8 JSON that CreateDataTransferAsync produced
                    // from PayloadData.
                    record = JsonSerializer.Deserialize<PayloadData>(barray);
                }
            }
        }

        return record;
    }

    /// <summary>
    /// The work is synchronous and is wrapped in a completed task. A null result, when there is no
    /// DragKey, makes BeginDragAsync give up before starting the drag.
    /// </summary>
    public static Task<IDataTransfer?> CreateDataTransferAsync(TreeView tree, PayloadData payload, CancellationToken cancellationToken) {
        var key = GetDragKey(tree);

        if (string.IsNullOrEmpty(key)) {
            return Task.FromResult<IDataTransfer?>(null);
        }

        // Encoded in two layers. PayloadData is turned into JSON, then UTF-8 bytes, then base64,
        // and that string is wrapped together with the key in an outer JSON text item.
        // ReadDragPayloadAsync reverses this through the "tag" and "contents" properties.
        var jsonPayload = JsonSerializer.Serialize(payload);
        var base64Payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(jsonPayload));
        var dataItems = JsonSerializer.Serialize(new FormattedData<string, string>(key, base64Payload));

        var dataTransfer = new DataTransfer();
        dataTransfer.Add(DataTransferItem.CreateText(dataItems));

        return Task.FromResult<IDataTransfer?>(dataTransfer);
    }

    /// <summary>
    /// For drags from outside this behavior, the payload is null, so the command receives null data
    /// and IsSecondaryButton is false, but it still runs.
    /// </summary>
    public static async void OnDragEnter(object? sender, DragEventArgs e) {
        var treeView = sender as TreeView;

        try {
            if (treeView is null || !GetIsDropEnabled(treeView)) {
                return;
            }

            var command = GetDragEnterCommand(treeView);

            if (command is null) {
                return;
            }

            var tuple = GetDraggedItems(e);
            var target = tuple.Item1;
            var position = tuple.Item2;
            // The payload is decoded again on every event, since nothing is cached between drag
            // events.
            var payload = await ReadDragPayloadAsync(treeView, e, default);

            var parameter = new DragContext<byte[], TreeViewItem>(
                e,
                payload?.Data,
                target,
                position,
                payload?.IsSecondaryButton ?? false
            );

            if (command.CanExecute(parameter)) {
                await CommandExtensions.ExecuteCommandAsync(command, parameter);
            }
        } catch (Exception) {
            Serilog.Log.Debug(EmbeddedStrings.Lookup(-628531363));
        }
    }

    /// <summary>
    /// Mirrors OnDragEnter but reads DragEnterItemCommand, so a view model can react to entering
    /// separately from OnDragEnter's command.
    /// </summary>
    public static async void OnDragEnterItem(object? sender, DragEventArgs e) {
        var treeView = sender as TreeView;

        try {
            if (treeView is null || !GetIsDropEnabled(treeView)) {
                return;
            }

            var command = GetDragEnterItemCommand(treeView);

            if (command is null) {
                return;
            }

            var tuple = GetDraggedItems(e);
            var target = tuple.Item1;
            var position = tuple.Item2;
            var payload = await ReadDragPayloadAsync(treeView, e, default);

            var parameter = new DragContext<byte[], TreeViewItem>(
                e,
                payload?.Data,
                target,
                position,
                payload?.IsSecondaryButton ?? false
            );

            if (command.CanExecute(parameter)) {
                await CommandExtensions.ExecuteCommandAsync(command, parameter);
            }
        } catch (Exception) {
            Serilog.Log.Debug(EmbeddedStrings.Lookup(-628531345));
        }
    }

    /// <summary>
    /// Runs up to two commands in order: DragOverCommand for notification, then
    /// DropCompletedCommand, which decides whether the drop is allowed and which marker to show.
    /// </summary>
    public static async void OnDragOver(object? sender, DragEventArgs e) {
        var treeView = sender as TreeView;

        try {
            if (treeView is not null && GetIsDropEnabled(treeView)) {
                var overCommand = GetDragOverCommand(treeView);

                if (overCommand is not null) {
                    var tuple = GetDraggedItems(e);
                    var target = tuple.Item1;
                    var position = tuple.Item2;
                    var payload = await ReadDragPayloadAsync(treeView, e, default);

                    var dragDropRecord = new DragContext<byte[], TreeViewItem>(
                        e,
                        payload?.Data,
                        target,
                        position,
                        payload?.IsSecondaryButton ?? false
                    );

                    if (overCommand.CanExecute(dragDropRecord)) {
                        await CommandExtensions.ExecuteCommandAsync(overCommand, dragDropRecord);
                    }
                }

                // The target and payload are computed again, independently of the block above, so
                // this works when DragOverCommand is not set.
                var completedCommand = GetDropCompletedCommand(treeView);

                if (completedCommand is not null) {
                    var tuple = GetDraggedItems(e);
                    var target = tuple.Item1;
                    var position = tuple.Item2;
                    var payload = await ReadDragPayloadAsync(treeView, e, default);
                    var isSecondary = payload?.IsSecondaryButton ?? false;

                    var dragDropRecord = new DragContext<byte[], TreeViewItem>(
                        e,
                        payload?.Data,
                        target,
                        position,
                        isSecondary
                    );

                    if (completedCommand.CanExecute(dragDropRecord)) {
                        await CommandExtensions.ExecuteCommandAsync(completedCommand, dragDropRecord);
                        // Marking the event handled keeps the effects chosen here from being
                        // changed by handlers further along the route.
                        e.Handled = true;

                        // The command signals acceptance by leaving exactly the boolean true in
                        // the context's extra value.
                        if (dragDropRecord.GetExtra() is true) {
                            if (isSecondary) {
                                // For a secondary-button drag, all three offered effects are kept,
                                // because the choice is made later from the context menu.
                                e.DragEffects &= DragDropEffects.Copy | DragDropEffects.Link | DragDropEffects.Move;
                            } else if (e.KeyModifiers.HasFlag(KeyModifiers.Control) && e.DragEffects.HasFlag(DragDropEffects.Copy)) {
                                e.DragEffects = DragDropEffects.Copy;
                            } else if (e.KeyModifiers.HasFlag(KeyModifiers.Alt) && e.DragEffects.HasFlag(DragDropEffects.Link)) {
                                e.DragEffects = DragDropEffects.Link;
                            } else {
                                e.DragEffects &= DragDropEffects.Copy | DragDropEffects.Link | DragDropEffects.Move;
                            }

                            if (target is not null) {
                                // Places the Before, After or Inside marker class on the item that
                                // is currently under the pointer.
                                ApplyDropPositionClasses(target, position);
                            }
                        } else {
                            // A rejected drop gets no effect, so the platform shows the no-drop
                            // cursor.
                            e.DragEffects = DragDropEffects.None;
                        }

                        // Clears markers from every other item, leaving at most the current target
                        // marked.
                        ClearDropPositionClasses(treeView, target);
                        return;
                    }
                }
            }
        } catch (Exception) {
            Serilog.Log.Debug(EmbeddedStrings.Lookup(-628535119));
        }

        // Reached when drop is disabled, when no DropCompletedCommand is set, when that command's
        // CanExecute fails, or after an exception. In all of these cases every marker is cleared.
        if (treeView is not null) {
            ClearDropPositionClasses(treeView, null);
        }
    }

    /// <summary>
    /// A primary-button drop runs DropCommand straight away. A secondary-button drop skips it, and
    /// the finally block stores the event so that the next pointer move can run DragStartCommand
    /// and offer a menu.
    /// </summary>
    public static async void OnDrop(object? sender, DragEventArgs e) {
        var treeView = sender as TreeView;
        var isSecondary = false;

        try {
            if (treeView is null || !GetIsDropEnabled(treeView)) {
                return;
            }

            var command = GetDropCommand(treeView);

            if (command is null) {
                return;
            }

            var tuple = GetDraggedItems(e);
            var target = tuple.Item1;
            var position = tuple.Item2;
            var payload = await ReadDragPayloadAsync(treeView, e, default);
            isSecondary = payload?.IsSecondaryButton ?? false;

            var parameter = new DragContext<byte[], TreeViewItem>(
                e,
                payload?.Data,
                target,
                position,
                isSecondary
            );

            // Uses the same effect rules as OnDragOver, so the effect reported back to the source
            // matches what was shown during the drag.
            if (isSecondary) {
                e.DragEffects &= DragDropEffects.Copy | DragDropEffects.Link | DragDropEffects.Move;
            } else if (e.KeyModifiers.HasFlag(KeyModifiers.Control) && e.DragEffects.HasFlag(DragDropEffects.Copy)) {
                e.DragEffects = DragDropEffects.Copy;
            } else if (e.KeyModifiers.HasFlag(KeyModifiers.Alt) && e.DragEffects.HasFlag(DragDropEffects.Link)) {
                e.DragEffects = DragDropEffects.Link;
            } else {
                e.DragEffects &= DragDropEffects.Copy | DragDropEffects.Link | DragDropEffects.Move;
            }

            // Secondary drops are deliberately not run here. They are handled later through
            // CurrentDragArgs.
            if (!isSecondary && command.CanExecute(parameter)) {
                await CommandExtensions.ExecuteCommandAsync(command, parameter);
            }
        } catch (Exception) {
            Serilog.Log.Debug(EmbeddedStrings.Lookup(-628535102));
        } finally {
            // Runs after early returns and exceptions as well, so the pending or cleared drag
            // state and the markers are always brought up to date after a drop.
            if (treeView is not null) {
                if (isSecondary) {
                    SetIsDragging(treeView, true);
                    SetCurrentDragArgs(treeView, e);
                } else {
                    SetIsDragging(treeView, false);
                    SetCurrentDragArgs(treeView, null);
                    SetDragSourceItem(treeView, null);
                    SetPressPosition(treeView, null);
                }

                ClearDropPositionClasses(treeView, null);
            }
        }
    }

    /// <summary>
    /// Each position leaves exactly one of the three marker classes on the item, and None removes
    /// all three. The Contains checks keep the same class from being added twice.
    /// </summary>
    public static void ApplyDropPositionClasses(TreeViewItem parent, DropPosition position) {
        if (position == DropPosition.Before) {
            if (parent.Classes.Contains("SecondaryDragTrue")) {
                parent.Classes.Remove("SecondaryDragTrue");
            }

            if (parent.Classes.Contains("CopyDragTrue")) {
                parent.Classes.Remove("CopyDragTrue");
            }

            if (!parent.Classes.Contains("ScanningTrue")) {
                parent.Classes.Add("ScanningTrue");
            }
        } else if (position == DropPosition.After) {
            if (parent.Classes.Contains("ScanningTrue")) {
                parent.Classes.Remove("ScanningTrue");
            }

            if (parent.Classes.Contains("CopyDragTrue")) {
                parent.Classes.Remove("CopyDragTrue");
            }

            if (!parent.Classes.Contains("SecondaryDragTrue")) {
                parent.Classes.Add("SecondaryDragTrue");
            }
        } else if (position == DropPosition.Inside) {
            if (parent.Classes.Contains("ScanningTrue")) {
                parent.Classes.Remove("ScanningTrue");
            }

            if (parent.Classes.Contains("SecondaryDragTrue")) {
                parent.Classes.Remove("SecondaryDragTrue");
            }

            if (!parent.Classes.Contains("CopyDragTrue")) {
                parent.Classes.Add("CopyDragTrue");
            }
        } else {
            if (parent.Classes.Contains("ScanningTrue")) {
                parent.Classes.Remove("ScanningTrue");
            }

            if (parent.Classes.Contains("SecondaryDragTrue")) {
                parent.Classes.Remove("SecondaryDragTrue");
            }

            if (parent.Classes.Contains("CopyDragTrue")) {
                parent.Classes.Remove("CopyDragTrue");
            }
        }
    }

    /// <summary>
    /// The item passed as the second argument, usually the current target, is skipped so that its
    /// marker stays. Passing null clears every item found.
    /// </summary>
    public static void ClearDropPositionClasses(TreeView tree, TreeViewItem? but) {
        foreach (var item in EnumerateTreeViewItems(tree)) {
            if (item == but) {
                continue;
            }

            if (item.Classes.Contains("ScanningTrue"))
                item?.Classes?.Remove("ScanningTrue");
            if (item.Classes.Contains("SecondaryDragTrue"))
                item?.Classes?.Remove("SecondaryDragTrue");
            if (item.Classes.Contains("CopyDragTrue"))
                item?.Classes?.Remove("CopyDragTrue");
        }
    }

    /// <summary>
    /// Only elements of Items that are themselves TreeViewItem are visited. Plain data objects are
    /// skipped together with everything below them.
    /// </summary>
    public static IEnumerable<TreeViewItem> EnumerateTreeViewItems(TreeView treeView) {
        // Queue for BFS traversal
        var queue = new Queue<TreeViewItem>();

        // Start with top-level items
        foreach (var item in treeView.Items) {
            if (item is TreeViewItem tvi)
                queue.Enqueue(tvi);
        }

        // BFS loop
        while (queue.Count > 0) {
            var current = queue.Dequeue();

            // Add children to queue
            foreach (var child in current.Items) {
                if (child is TreeViewItem childTvi)
                    queue.Enqueue(childTvi);
            }

            // Children are queued before the current item is yielded, and the sequence is produced
            // lazily in breadth-first order, parents before their children.
            yield return current;
        }
    }

    /// <summary>
    /// Climbs the logical Parent chain and checks at most 16 elements, the start element included.
    /// It returns null if no match is found within that range, or if the chain runs out.
    /// </summary>
    public static T? FindAncestor<T>(StyledElement? control) where T : class {
        const int MaxCount = 16;
        var count = 0;
        var item = control;

        while (count++ < MaxCount) {
            if (item is T ctrl) {
                return ctrl;
            }

            item = item?.Parent;
        }

        return default;
    }

    /// <summary>
    /// The item under the pointer and where the drop lands on it: the top quarter of the item
    /// drops before it, the bottom quarter after it, the rest inside it. Off any item there is no
    /// target.
    /// </summary>
    public static (TreeViewItem?, DropPosition) GetDraggedItems(DragEventArgs e) {
        // A source that is not a StyledElement, or one with no TreeViewItem within 16 logical
        // levels, gives no target and the position None.
        if (e.Source is not StyledElement source || FindAncestor<TreeViewItem>(source) is not { } item) {
            return (null, DropPosition.None);
        }

        var y = e.GetPosition(item).Y;
        var height = item.Bounds.Height;

        // For example, an item 40 pixels high gives Before for y below 10, After for y above 30,
        // and Inside from 10 to 30 inclusive.
        if (y < height / 4) {
            return (item, DropPosition.Before);
        }

        if (y > height * 3 / 4) {
            return (item, DropPosition.After);
        }

        return (item, DropPosition.Inside);
    }

    #endregion
}
