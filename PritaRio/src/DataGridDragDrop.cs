/*
 * Adds attached drag-and-drop behaviour to Avalonia DataGrid controls so rows can be dragged onto
 * rows of grids that share a drag key, with a marker showing where the drop would land. A pointer
 * press over a row is recorded on the grid as the row, the press args and the position. A move of
 * more than 10 units then starts a drag whose payload comes from the drag-enter command,
 * serialized into a JSON text envelope tagged with the grid's drag key. On the receiving grid, the
 * drag-enter, drag-over and drop handlers read that envelope back only when its key matches. They
 * wrap it in a DragContext with the row and Before/After/Inside position under the pointer, and
 * hand it to the bound commands. A right-button drop is parked on the grid and turned into a
 * context menu on the next pointer move.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Primitives.PopupPositioning;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using ICommand = System.Windows.Input.ICommand;

internal sealed partial class DataGridDragDrop : AvaloniaObject
{
    /// <summary>
    /// Key written into each outgoing drag envelope and compared, ignoring case, against incoming
    /// ones. An empty or unset key makes both building and reading a payload return null, so no
    /// drag can start or be accepted.
    /// </summary>
    public static readonly AttachedProperty<string> DragKeyProperty =
        AvaloniaProperty.RegisterAttached<DataGridDragDrop, Interactive, string>(EmbeddedStrings.Lookup(-628535251));

    /// <summary>
    /// Setting this to true subscribes the pointer handlers that detect a row press and start
    /// drags; the two drag-enter handlers also check it.
    /// </summary>
    public static readonly AttachedProperty<bool> PointerEnabledProperty =
        AvaloniaProperty.RegisterAttached<DataGridDragDrop, Interactive, bool>(EmbeddedStrings.Lookup(-628535206), false);

    /// <summary>
    /// DragRow, PressedArgs and PressedPosition together hold a pending press: all three must be
    /// set for a pointer move to start a drag, and clearing DragRow alone is enough to stop one
    /// from starting.
    /// </summary>
    public static readonly AttachedProperty<DataGridRow> DragRowProperty =
        AvaloniaProperty.RegisterAttached<DataGridDragDrop, Interactive, DataGridRow>(EmbeddedStrings.Lookup(-628535222));

    public static readonly AttachedProperty<PointerPressedEventArgs> PressedArgsProperty =
        AvaloniaProperty.RegisterAttached<DataGridDragDrop, Interactive, PointerPressedEventArgs>(EmbeddedStrings.Lookup(-628535171));

    public static readonly AttachedProperty<Point?> PressedPositionProperty =
        AvaloniaProperty.RegisterAttached<DataGridDragDrop, Interactive, Point?>(EmbeddedStrings.Lookup(-628534885), null);

    /// <summary>
    /// Setting this to true makes the control a drop target and subscribes the drag-enter,
    /// drag-over and drop handlers; the drag-over and drop handlers check it again on every event.
    /// </summary>
    public static readonly AttachedProperty<bool> DragEnabledProperty =
        AvaloniaProperty.RegisterAttached<DataGridDragDrop, Interactive, bool>(EmbeddedStrings.Lookup(-628534861), false);

    public static readonly AttachedProperty<bool> ShowDragPreviewProperty =
        AvaloniaProperty.RegisterAttached<DataGridDragDrop, Interactive, bool>(EmbeddedStrings.Lookup(-628534877), false);

    /// <summary>
    /// Holds the drop event of a right-button drop so the next pointer move can replay it through
    /// the leave command.
    /// </summary>
    public static readonly AttachedProperty<DragEventArgs> DragArgsProperty =
        AvaloniaProperty.RegisterAttached<DataGridDragDrop, Interactive, DragEventArgs>(EmbeddedStrings.Lookup(-628534820));

    /// <summary>
    /// Run by the first drag-enter handler with the resolved row, position and payload.
    /// </summary>
    public static readonly AttachedProperty<ICommand?> DragCommandProperty =
        AvaloniaProperty.RegisterAttached<DataGridDragDrop, Interactive, ICommand?>(EmbeddedStrings.Lookup(-628534810));

    /// <summary>
    /// Run by the second drag-enter handler with its own freshly built context.
    /// </summary>
    public static readonly AttachedProperty<ICommand?> PointerDownCommandProperty =
        AvaloniaProperty.RegisterAttached<DataGridDragDrop, Interactive, ICommand?>(EmbeddedStrings.Lookup(-628535023));

    /// <summary>
    /// Run on every drag-over event, before the completed command decides acceptance.
    /// </summary>
    public static readonly AttachedProperty<ICommand?> DragOverCommandProperty =
        AvaloniaProperty.RegisterAttached<DataGridDragDrop, Interactive, ICommand?>(EmbeddedStrings.Lookup(-628535032));

    /// <summary>
    /// Run on drop, and only for drags that did not start from the right button.
    /// </summary>
    public static readonly AttachedProperty<ICommand?> DropCommandProperty =
        AvaloniaProperty.RegisterAttached<DataGridDragDrop, Interactive, ICommand?>(EmbeddedStrings.Lookup(-628535006));

    /// <summary>
    /// Run on the first pointer move after a right-button drop; a List&lt;MenuItemViewModel&gt;
    /// left as the context's extra becomes a context menu on the target row.
    /// </summary>
    public static readonly AttachedProperty<ICommand?> DragLeaveCommandProperty =
        AvaloniaProperty.RegisterAttached<DataGridDragDrop, Interactive, ICommand?>(EmbeddedStrings.Lookup(-628534960));

    /// <summary>
    /// True only between a right-button drop and the next pointer move on a drag-enabled grid.
    /// </summary>
    public static readonly AttachedProperty<bool> IsDragActiveProperty =
        AvaloniaProperty.RegisterAttached<DataGridDragDrop, Interactive, bool>(EmbeddedStrings.Lookup(-628534966), false);

    /// <summary>
    /// Asked at drag start to fill a fresh PayloadRecord with a label and a payload; unless both
    /// are set, no drag begins.
    /// </summary>
    public static readonly AttachedProperty<ICommand?> DragEnterCommandProperty =
        AvaloniaProperty.RegisterAttached<DataGridDragDrop, Interactive, ICommand?>(EmbeddedStrings.Lookup(-628534943));

    /// <summary>
    /// Run on every drag-over: a boolean true extra accepts the drop and keeps the allowed effects,
    /// anything else sets the effects to None.
    /// </summary>
    public static readonly AttachedProperty<ICommand?> DragCompletedCommandProperty =
        AvaloniaProperty.RegisterAttached<DataGridDragDrop, Interactive, ICommand?>(EmbeddedStrings.Lookup(-628534644));

    static DataGridDragDrop()
    {
        // The static constructor runs before any of the static property fields is first used, so
        // the change handlers exist before the first SetValue on these properties.
        AttachPropertyHandlers();
    }

    /// <summary>
    /// Ties the two enable flags to event subscriptions: each change of PointerEnabled or
    /// DragEnabled adds or removes this type's handlers on that control. Owners that are not
    /// Controls are ignored, and the handlers themselves return early unless the sender is a
    /// DataGrid.
    /// </summary>
    public static void AttachPropertyHandlers()
    {
        PointerEnabledProperty.Changed.AddClassHandler<AvaloniaObject>((ab, de) =>
        {
            if (ab is not Control control)
            {
                return;
            }

            if (de.NewValue is bool enabled && enabled)
            {
                // Capture loss and moves use the default routes and do not see events already
                // marked handled.
                control.AddHandler(InputElement.PointerCaptureLostEvent, OnPointerCaptureLost);
                control.AddHandler(InputElement.PointerMovedEvent, OnPointerMovedAsync);
                // Press and release are subscribed with handledEventsToo set, so they still fire
                // when an inner control has already marked the event handled.
                control.AddHandler(InputElement.PointerPressedEvent, OnPointerPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
                control.AddHandler(InputElement.PointerReleasedEvent, OnPointerReleased, RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
                return;
            }

            // Any new value other than true, including false, removes all four handlers.
            control.RemoveHandler(InputElement.PointerCaptureLostEvent, OnPointerCaptureLost);
            control.RemoveHandler(InputElement.PointerMovedEvent, OnPointerMovedAsync);
            control.RemoveHandler(InputElement.PointerPressedEvent, OnPointerPressed);
            control.RemoveHandler(InputElement.PointerReleasedEvent, OnPointerReleased);
        });

        DragEnabledProperty.Changed.AddClassHandler<AvaloniaObject>((ab, de) =>
        {
            if (ab is not Control control)
            {
                return;
            }

            if (de.NewValue is bool enabled && enabled)
            {
                // AllowDrop must be true for drag events to be delivered to this control at all.
                control.SetValue(DragDrop.AllowDropProperty, true);
                control.AddHandler(DragDrop.DragEnterEvent, OnDragEnterAsync);
                // Two handlers share DragEnter: one runs DragCommand, the other
                // PointerDownCommand, each with a separately read context.
                control.AddHandler(DragDrop.DragEnterEvent, OnDragEnterRoutedAsync);
                control.AddHandler(DragDrop.DragOverEvent, OnDragOverAsync);
                control.AddHandler(DragDrop.DropEvent, OnDropAsync);
                return;
            }

            control.SetValue(DragDrop.AllowDropProperty, false);
            control.RemoveHandler(DragDrop.DragEnterEvent, OnDragEnterAsync);
            control.RemoveHandler(DragDrop.DragEnterEvent, OnDragEnterRoutedAsync);
            control.RemoveHandler(DragDrop.DragOverEvent, OnDragOverAsync);
            control.RemoveHandler(DragDrop.DropEvent, OnDropAsync);
        });
    }

    public static void SetDragKey(Interactive element, string value)
    {
        element.SetValue(DragKeyProperty, value);
    }

    public static string GetDragKey(Interactive element)
    {
        return element.GetValue(DragKeyProperty);
    }

    public static void SetPointerEnabled(Interactive element, bool value)
    {
        element.SetValue(PointerEnabledProperty, value);
    }

    public static bool GetPointerEnabled(Interactive element)
    {
        return element.GetValue(PointerEnabledProperty);
    }

    public static void SetDragRow(Interactive element, DataGridRow? value)
    {
        element.SetValue(DragRowProperty, value);
    }

    public static DataGridRow? GetDragRow(Interactive element)
    {
        return element.GetValue(DragRowProperty);
    }

    public static void SetPressedArgs(Interactive element, PointerPressedEventArgs? value)
    {
        element.SetValue(PressedArgsProperty, value);
    }

    public static PointerPressedEventArgs? GetPressedArgs(Interactive element)
    {
        return element.GetValue(PressedArgsProperty);
    }

    public static void SetPressedPosition(Interactive element, Point? value)
    {
        element.SetValue(PressedPositionProperty, value);
    }

    public static Point? GetPressedPosition(Interactive element)
    {
        return element.GetValue(PressedPositionProperty);
    }

    /// <summary>
    /// Starts an outgoing drag from the press args stored when the row was pressed. A fresh
    /// PayloadRecord goes to the drag-enter command; its label becomes Format and its payload
    /// becomes Data of the serialized PayloadData. Because this is async void it cannot report
    /// errors to a caller, so any exception is logged and dropped.
    /// </summary>
    public static async void StartDragAsync(DataGrid dataGrid, PointerPressedEventArgs e)
    {
        try
        {
            if (!GetPointerEnabled(dataGrid))
            {
                return;
            }

            if (GetDragEnterCommand(dataGrid) is not { } command)
            {
                return;
            }

            var record = new PayloadRecord();
            if (!command.CanExecute(record))
            {
                return;
            }

            // The command is awaited before the record is checked, so it may fill the record
            // asynchronously.
            await CommandExtensions.ExecuteCommandAsync(command, record);

            if (record.GetLabel() is null || record.GetPayload() is null)
            {
                return;
            }

            // IsSecondaryButton is read from the original press, so a right-button press marks the
            // whole drag as secondary; the drop side reads this flag back to defer to a context
            // menu.
            PointerPoint point = e.GetCurrentPoint(dataGrid);
            var payload = new PayloadData
            {
                Data = record.GetPayload(),
                Format = record.GetLabel(),
                IsSecondaryButton = point.Properties.IsRightButtonPressed,
            };

            var dataTransfer = await CreateDataTransferAsync(dataGrid, payload, CancellationToken.None);
            if (dataTransfer is not null)
            {
                // All three effects are offered; the target's drag-over and drop handlers narrow
                // them down.
                await DragDrop.DoDragDropAsync(e, dataTransfer, DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link);
            }
        }
        catch (Exception)
        {
            Log.Debug(EmbeddedStrings.Lookup(-628531445));
        }
    }

    /// <summary>
    /// Losing capture abandons any pending press, so a later move cannot start a drag from stale
    /// press data.
    /// </summary>
    public static void OnPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        try
        {
            if (sender is not DataGrid dataGrid)
            {
                return;
            }

            SetDragRow(dataGrid, null);
            SetPressedArgs(dataGrid, null);
            SetPressedPosition(dataGrid, null);
        }
        catch (Exception)
        {
            Log.Debug(EmbeddedStrings.Lookup(-628534610));
        }
    }

    /// <summary>
    /// Each pointer move takes one of three paths: replay a parked right-button drop, reset all
    /// state when no button is held, or start a drag once the pointer has travelled far enough from
    /// a recorded row press.
    /// </summary>
    public static async void OnPointerMovedAsync(object? sender, PointerEventArgs e)
    {
        try
        {
            if (sender is not DataGrid dataGrid)
            {
                return;
            }

            // IsDragActive is set only by OnDropAsync after a right-button drop. The flag and the
            // stored args are cleared before anything is awaited, so only the first move after
            // that drop acts on them.
            if (GetDragEnabled(dataGrid) && GetIsDragActive(dataGrid))
            {
                var lastDragArgs = GetDragArgs(dataGrid);
                SetIsDragActive(dataGrid, false);
                SetDragArgs(dataGrid, null);

                if (lastDragArgs is null)
                {
                    return;
                }

                SetDragArgs(dataGrid, null);

                if (GetDragLeaveCommand(dataGrid) is { } leaveCommand)
                {
                    // Row and position are resolved from the stored drop event's source and
                    // position, not from the current move.
                    var (dragRow, dropPosition) = ResolveDropTarget(lastDragArgs);
                    var model = await ReadDragDataAsync(dataGrid, lastDragArgs, CancellationToken.None);
                    // Without a readable payload whose key matches, or without a row under the
                    // drop, no command runs and no menu is shown.
                    if (model is not null && dragRow is not null)
                    {
                        var dragContext = new DragContext<byte[], DataGridRow>(
                            lastDragArgs,
                            model.Data,
                            dragRow,
                            dropPosition,
                            model.IsSecondaryButton);

                        if (leaveCommand.CanExecute(dragContext))
                        {
                            await CommandExtensions.ExecuteCommandAsync(leaveCommand, dragContext);

                            if (dragContext.GetExtra() is List<MenuItemViewModel> menuItems)
                            {
                                ShowRowContextMenu(dataGrid, dragRow, menuItems);
                            }
                        }
                    }
                }

                return;
            }

            PointerPointProperties buttons = e.GetCurrentPoint(dataGrid).Properties;
            // With neither main button down, any half-finished gesture is over, so the pending
            // press, the active flag and the stored drag args are all reset.
            if (!buttons.IsLeftButtonPressed && !buttons.IsRightButtonPressed)
            {
                SetIsDragActive(dataGrid, false);
                SetDragArgs(dataGrid, null);
                SetDragRow(dataGrid, null);
                SetPressedArgs(dataGrid, null);
                SetPressedPosition(dataGrid, null);
                return;
            }

            if (GetPointerEnabled(dataGrid)
                && GetPressedArgs(dataGrid) is { } originPoint
                && GetPressedPosition(dataGrid) is { } startPoint
                && GetDragRow(dataGrid) is not null)
            {
                // Example: pressed at (100, 50), now at (105, 62): the offset is (5, 12), and 12 >
                // 10 starts the drag. Each axis is tested on its own, so a diagonal move of (8, 8)
                // does not start one.
                Point offsetPosition = e.GetPosition(dataGrid) - startPoint;
                if (Math.Abs(offsetPosition.X) > 10d || Math.Abs(offsetPosition.Y) > 10d)
                {
                    // Clearing DragRow first stops the following moves from starting a second drag
                    // while this one is in progress.
                    SetDragRow(dataGrid, null);
                    // Not awaited; the stored press args, not the current move, become the drag's
                    // trigger event.
                    StartDragAsync(dataGrid, originPoint);
                }
            }
        }
        catch (Exception)
        {
            Log.Debug(EmbeddedStrings.Lookup(-628535061));
        }
    }

    /// <summary>
    /// Records a pending press only when it lands on a row; the hit-tested visual is walked up
    /// through its visual parents until a DataGridRow is found.
    /// </summary>
    public static void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        try
        {
            if (sender is not DataGrid dataGrid || !GetPointerEnabled(dataGrid))
            {
                return;
            }

            e.GetCurrentPoint(dataGrid);
            Point pressPoint = e.GetPosition(dataGrid);
            var hitVisual = dataGrid.InputHitTest(pressPoint) as Visual;
            // The walk ends at null at the visual root or at any visual that is not a Control,
            // since only Controls are asked for a parent; a press on a header or on empty space
            // records nothing.
            while (hitVisual is not null && hitVisual is not DataGridRow)
            {
                hitVisual = (hitVisual as Control)?.GetVisualParent();
            }

            if (hitVisual is DataGridRow row)
            {
                SetDragRow(dataGrid, row);
                SetPressedArgs(dataGrid, e);
                SetPressedPosition(dataGrid, pressPoint);
            }
        }
        catch (Exception)
        {
            Log.Debug(EmbeddedStrings.Lookup(-628534535));
        }
    }

    /// <summary>
    /// Release drops the pending row and position. PressedArgs stays until the next press or reset,
    /// but the move handler needs all three values, so no drag starts.
    /// </summary>
    public static void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        try
        {
            if (sender is not DataGrid dataGrid || !GetPointerEnabled(dataGrid))
            {
                return;
            }

            SetDragRow(dataGrid, null);
            SetPressedPosition(dataGrid, null);
        }
        catch (Exception)
        {
            Log.Debug(EmbeddedStrings.Lookup(-628534732));
        }
    }

    /// <summary>
    /// Shows the items as a ContextMenu inside a transient Flyout placed at the pointer over the
    /// given row. Each item's command is wrapped so that the view model's command runs only if
    /// CanExecute accepts its parameter, and the flyout is hidden afterwards either way.
    /// </summary>
    public static void ShowRowContextMenu(
        DataGrid dataGrid,
        DataGridRow dataGridRow,
        List<MenuItemViewModel> menuItems)
    {
        var contextMenu = new ContextMenu();
        var flyout = new Flyout
        {
            Placement = PlacementMode.Pointer,
            ShowMode = FlyoutShowMode.Transient,
            PlacementGravity = PopupGravity.TopLeft,
            PlacementAnchor = PopupAnchor.TopLeft,
            Content = contextMenu,
        };

        List<MenuItem> items = [];
        foreach (MenuItemViewModel menuItem in menuItems)
        {
            var command = new RelayCommand(async () =>
            {
                if (menuItem.Command is not null && menuItem.Command.CanExecute(menuItem.CommandParameter))
                {
                    await CommandExtensions.ExecuteCommandAsync(menuItem.Command, menuItem.CommandParameter);
                }

                flyout.Hide();
            });

            items.Add(new MenuItem
            {
                Header = menuItem.Text ?? LocalizationManager.GetDefaultInstance().GetOrDefault(menuItem.TextResKey, null),
                Command = command,
            });
        }

        contextMenu.ItemsSource = items;
        // Passing true shows the flyout at the pointer position over the row.
        flyout.ShowAt(dataGridRow, true);
    }

    public static void SetDragEnabled(Interactive element, bool value)
    {
        element.SetValue(DragEnabledProperty, value);
    }

    public static bool GetDragEnabled(Interactive element)
    {
        return element.GetValue(DragEnabledProperty);
    }

    public static void SetShowDragPreview(Interactive element, bool value)
    {
        element.SetValue(ShowDragPreviewProperty, value);
    }

    public static bool GetShowDragPreview(Interactive element)
    {
        return element.GetValue(ShowDragPreviewProperty);
    }

    public static void SetDragArgs(Interactive element, DragEventArgs? value)
    {
        element.SetValue(DragArgsProperty, value);
    }

    public static DragEventArgs? GetDragArgs(Interactive element)
    {
        return element.GetValue(DragArgsProperty);
    }

    public static void SetDragCommand(Interactive element, ICommand? value)
    {
        element.SetValue(DragCommandProperty, value);
    }

    public static ICommand? GetDragCommand(Interactive element)
    {
        return element.GetValue(DragCommandProperty);
    }

    public static void SetPointerDownCommand(Interactive element, ICommand? value)
    {
        element.SetValue(PointerDownCommandProperty, value);
    }

    public static ICommand? GetPointerDownCommand(Interactive element)
    {
        return element.GetValue(PointerDownCommandProperty);
    }

    public static void SetDragOverCommand(Interactive element, ICommand? value)
    {
        element.SetValue(DragOverCommandProperty, value);
    }

    public static ICommand? GetDragOverCommand(Interactive element)
    {
        return element.GetValue(DragOverCommandProperty);
    }

    public static void SetDropCommand(Interactive element, ICommand? value)
    {
        element.SetValue(DropCommandProperty, value);
    }

    public static ICommand? GetDropCommand(Interactive element)
    {
        return element.GetValue(DropCommandProperty);
    }

    public static void SetDragLeaveCommand(Interactive element, ICommand? value)
    {
        element.SetValue(DragLeaveCommandProperty, value);
    }

    public static ICommand? GetDragLeaveCommand(Interactive element)
    {
        return element.GetValue(DragLeaveCommandProperty);
    }

    public static void SetIsDragActive(Interactive element, bool value)
    {
        element.SetValue(IsDragActiveProperty, value);
    }

    public static bool GetIsDragActive(Interactive element)
    {
        return element.GetValue(IsDragActiveProperty);
    }

    /// <summary>
    /// Reverses CreateDataTransferAsync: the dragged text must be a JSON object whose key property
    /// equals this grid's drag key, ignoring case, and whose data property holds base64 of a
    /// serialized PayloadData. Returns null for an empty key, blank text, invalid JSON, a key
    /// mismatch, a missing data property or empty bytes. Bad base64 or bad payload JSON throws, and
    /// the calling handlers catch and log that.
    /// </summary>
    public static async Task<PayloadData?> ReadDragDataAsync(DataGrid dataGrid, DragEventArgs e, CancellationToken ct)
    {
        string dragKey = GetDragKey(dataGrid);
        if (string.IsNullOrEmpty(dragKey))
        {
            return null;
        }

        string? rawText =
            e.DataTransfer is IAsyncDataTransfer asyncTransfer
                ? await asyncTransfer.TryGetTextAsync()
                : e.DataTransfer.TryGetText();

        if (string.IsNullOrWhiteSpace(rawText))
        {
            return null;
        }

        PayloadData? payload = null;
        JsonDocument document;
        try
        {
            // Text that is not JSON yields null instead of an exception.
            document = JsonDocument.Parse(rawText);
        }
        catch
        {
            return null;
        }

        // JsonDocument rents pooled buffers, so it is disposed as soon as the elements have been
        // read.
        using (document)
        {
            // Example: an envelope tagged with key "Rows" matches a grid whose key is "rows", but
            // against a grid with key "Items" it yields null.
            if (document.RootElement.TryGetProperty(EmbeddedStrings.Lookup(-628535240), out var keyElement)
                && string.Equals(keyElement.GetString(), dragKey, StringComparison.OrdinalIgnoreCase)
                && document.RootElement.TryGetProperty(EmbeddedStrings.Lookup(-628543492), out var dataElement))
            {
                byte[] bytes = dataElement.GetBytesFromBase64();
                if (bytes is not null && bytes.Length != 0)
                {
                    payload = JsonSerializer.Deserialize<PayloadData>(bytes);
                }
            }
        }

        return payload;
    }

    /// <summary>
    /// Builds the outgoing drag data in two layers: PayloadData is serialized to JSON, UTF-8
    /// encoded and turned into base64, then wrapped with the drag key in a FormattedData envelope
    /// serialized as the drag's only text item. A null result for an empty key keeps StartDragAsync
    /// from starting a drag.
    /// </summary>
    public static Task<IDataTransfer?> CreateDataTransferAsync(DataGrid dataGrid, PayloadData payload, CancellationToken ct)
    {
        string dragKey = GetDragKey(dataGrid);
        if (string.IsNullOrEmpty(dragKey))
        {
            return Task.FromResult<IDataTransfer?>(null);
        }

        string payloadJson = JsonSerializer.Serialize(payload);
        // Base64 keeps the inner JSON as one opaque string inside the envelope, which
        // GetBytesFromBase64 on the reading side decodes back into bytes.
        string encodedPayload = Convert.ToBase64String(Encoding.UTF8.GetBytes(payloadJson));
        string envelopeJson = JsonSerializer.Serialize(new FormattedData<string, string>(dragKey, encodedPayload));

        var dataTransfer = new DataTransfer();
        dataTransfer.Add(DataTransferItem.CreateText(envelopeJson));
        return Task.FromResult<IDataTransfer?>(dataTransfer);
    }

    public static void SetDragEnterCommand(Interactive element, ICommand? value)
    {
        element.SetValue(DragEnterCommandProperty, value);
    }

    public static ICommand? GetDragEnterCommand(Interactive element)
    {
        return element.GetValue(DragEnterCommandProperty);
    }

    public static void SetDragCompletedCommand(Interactive element, ICommand? value)
    {
        element.SetValue(DragCompletedCommandProperty, value);
    }

    public static ICommand? GetDragCompletedCommand(Interactive element)
    {
        return element.GetValue(DragCompletedCommandProperty);
    }

    /// <summary>
    /// Runs DragCommand when a drag enters the grid, but only if PointerEnabled is also set. The
    /// context is built even when the payload cannot be read, with null data and the primary button
    /// assumed, so the command itself decides how to treat foreign drags.
    /// </summary>
    public static async void OnDragEnterAsync(object? sender, DragEventArgs e)
    {
        try
        {
            if (sender is not DataGrid dataGrid || !GetPointerEnabled(dataGrid))
            {
                return;
            }

            if (GetDragCommand(dataGrid) is not { } dragCommand)
            {
                return;
            }

            var (dragRow, dropPosition) = ResolveDropTarget(e);
            var model = await ReadDragDataAsync(dataGrid, e, CancellationToken.None);
            var dragContext = new DragContext<byte[], DataGridRow>(e, model?.Data, dragRow, dropPosition, model?.IsSecondaryButton ?? false);

            if (dragCommand.CanExecute(dragContext))
            {
                await CommandExtensions.ExecuteCommandAsync(dragCommand, dragContext);
            }
        }
        catch (Exception)
        {
            Log.Debug(EmbeddedStrings.Lookup(-628531363));
        }
    }

    /// <summary>
    /// Second drag-enter handler: same gate and same context shape, handed to PointerDownCommand
    /// instead.
    /// </summary>
    public static async void OnDragEnterRoutedAsync(object? sender, DragEventArgs e)
    {
        try
        {
            if (sender is not DataGrid dataGrid || !GetPointerEnabled(dataGrid))
            {
                return;
            }

            if (GetPointerDownCommand(dataGrid) is not { } pointerDownCommand)
            {
                return;
            }

            var (dragRow, dropPosition) = ResolveDropTarget(e);
            var model = await ReadDragDataAsync(dataGrid, e, CancellationToken.None);
            var dragContext = new DragContext<byte[], DataGridRow>(e, model?.Data, dragRow, dropPosition, model?.IsSecondaryButton ?? false);

            if (pointerDownCommand.CanExecute(dragContext))
            {
                await CommandExtensions.ExecuteCommandAsync(pointerDownCommand, dragContext);
            }
        }
        catch (Exception)
        {
            Log.Debug(EmbeddedStrings.Lookup(-628531345));
        }
    }

    /// <summary>
    /// For each drag-over event, runs the optional over command, then lets DragCompletedCommand
    /// decide whether the drop is accepted and which effect is shown. Any path that does not return
    /// after the completed command, including an exception, ends by clearing the drop markers from
    /// every row.
    /// </summary>
    public static async void OnDragOverAsync(object? sender, DragEventArgs e)
    {
        var dataGrid = sender as DataGrid;
        try
        {
            if (dataGrid is not null && GetDragEnabled(dataGrid))
            {
                if (GetDragOverCommand(dataGrid) is { } dragOverCommand)
                {
                    // Each command gets its own context with the payload read again, so changes
                    // the over command makes to its context do not reach the completed command.
                    var (overRow, overPosition) = ResolveDropTarget(e);
                    var overModel = await ReadDragDataAsync(dataGrid, e, CancellationToken.None);
                    var overContext = new DragContext<byte[], DataGridRow>(e, overModel?.Data, overRow, overPosition, overModel?.IsSecondaryButton ?? false);

                    if (dragOverCommand.CanExecute(overContext))
                    {
                        await CommandExtensions.ExecuteCommandAsync(dragOverCommand, overContext);
                    }
                }

                if (GetDragCompletedCommand(dataGrid) is { } completedCommand)
                {
                    var (dropRow, dropPosition) = ResolveDropTarget(e);
                    var model = await ReadDragDataAsync(dataGrid, e, CancellationToken.None);
                    bool isSecondaryButton = model?.IsSecondaryButton ?? false;
                    var dragContext = new DragContext<byte[], DataGridRow>(e, model?.Data, dropRow, dropPosition, isSecondaryButton);

                    if (completedCommand.CanExecute(dragContext))
                    {
                        await CommandExtensions.ExecuteCommandAsync(completedCommand, dragContext);
                        // The event is marked handled once the completed command has run, whatever
                        // it decided.
                        e.Handled = true;

                        // Only a boolean true counts as acceptance; null or any other object
                        // rejects the drop.
                        if (dragContext.GetExtra() is bool accepted && accepted)
                        {
                            // A secondary drag keeps every allowed one of Copy, Move and Link;
                            // Ctrl picks Copy alone if it is offered; Alt picks Link alone if it
                            // is offered; otherwise the allowed set is masked. Example: Ctrl with
                            // Copy|Move offered gives Copy, while Alt with only Copy|Move offered
                            // falls through and keeps Copy|Move.
                            if (isSecondaryButton)
                            {
                                e.DragEffects &= DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link;
                            }
                            else if (!isSecondaryButton
                                && e.KeyModifiers.HasFlag(KeyModifiers.Control)
                                && e.DragEffects.HasFlag(DragDropEffects.Copy))
                            {
                                e.DragEffects = DragDropEffects.Copy;
                            }
                            else if (!isSecondaryButton
                                && e.KeyModifiers.HasFlag(KeyModifiers.Alt)
                                && e.DragEffects.HasFlag(DragDropEffects.Link))
                            {
                                e.DragEffects = DragDropEffects.Link;
                            }
                            else
                            {
                                e.DragEffects &= DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link;
                            }

                            if (dropRow is not null)
                            {
                                // Marks the hovered row with the class for where the drop would
                                // land.
                                ApplyDropPositionClass(dropRow, dropPosition);
                            }
                        }
                        else
                        {
                            e.DragEffects = DragDropEffects.None;
                        }

                        // The hovered row is excluded so its fresh marker survives, while every
                        // other row loses any marker left from earlier drag-over events.
                        ClearDropClasses(dataGrid, dropRow);
                        return;
                    }
                }
            }
        }
        catch (Exception)
        {
            Log.Debug(EmbeddedStrings.Lookup(-628535119));
        }

        // Reached when the grid is not drag-enabled, has no completed command, the command
        // declines, or something threw; in each case every row's marker is removed.
        if (dataGrid is not null)
        {
            ClearDropClasses(dataGrid, null);
        }
    }

    /// <summary>
    /// Handles a drop: narrows the effects as drag-over does, then runs DropCommand for
    /// primary-button drags. A right-button drop does not run the command; instead the finally
    /// block parks the event on the grid so the next pointer move can show the leave command's
    /// menu.
    /// </summary>
    public static async void OnDropAsync(object? sender, DragEventArgs e)
    {
        var dataGrid = sender as DataGrid;
        // Declared outside the try so the finally block can read it; it stays false on early
        // returns or when reading the payload throws, which leads to the full reset.
        bool isSecondaryButton = false;
        try
        {
            if (dataGrid is null || !GetDragEnabled(dataGrid))
            {
                return;
            }

            if (GetDropCommand(dataGrid) is not { } dropCommand)
            {
                return;
            }

            var (dropRow, dropPosition) = ResolveDropTarget(e);
            var model = await ReadDragDataAsync(dataGrid, e, CancellationToken.None);
            isSecondaryButton = model?.IsSecondaryButton ?? false;
            var dragContext = new DragContext<byte[], DataGridRow>(e, model?.Data, dropRow, dropPosition, isSecondaryButton);

            // The effect is chosen before the command runs, so the command sees the final effect
            // on the event.
            if (isSecondaryButton)
            {
                e.DragEffects &= DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link;
            }
            else if (!isSecondaryButton
                && e.KeyModifiers.HasFlag(KeyModifiers.Control)
                && e.DragEffects.HasFlag(DragDropEffects.Copy))
            {
                e.DragEffects = DragDropEffects.Copy;
            }
            else if (!isSecondaryButton
                && e.KeyModifiers.HasFlag(KeyModifiers.Alt)
                && e.DragEffects.HasFlag(DragDropEffects.Link))
            {
                e.DragEffects = DragDropEffects.Link;
            }
            else
            {
                e.DragEffects &= DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link;
            }

            if (!isSecondaryButton && dropCommand.CanExecute(dragContext))
            {
                await CommandExtensions.ExecuteCommandAsync(dropCommand, dragContext);
            }
        }
        catch (Exception)
        {
            Log.Debug(EmbeddedStrings.Lookup(-628535102));
        }
        finally
        {
            // Runs on every exit, including the early returns.
            if (dataGrid is not null)
            {
                if (isSecondaryButton)
                {
                    SetIsDragActive(dataGrid, true);
                    SetDragArgs(dataGrid, e);
                }
                else
                {
                    SetIsDragActive(dataGrid, false);
                    SetDragArgs(dataGrid, null);
                    SetDragRow(dataGrid, null);
                    SetPressedPosition(dataGrid, null);
                }

                // Markers are cleared in both cases because the drag has ended over this grid.
                ClearDropClasses(dataGrid, null);
            }
        }
    }

    /// <summary>
    /// Keeps at most one of the three position classes on the row: the one for the given position.
    /// DropPosition.None or any other value removes all three. Every add and remove is guarded by
    /// Contains, so repeated drag-over calls for the same position change nothing.
    /// </summary>
    public static void ApplyDropPositionClass(DataGridRow row, DropPosition position)
    {
        string beforeClass = EmbeddedStrings.Lookup(-628534675);
        string afterClass = EmbeddedStrings.Lookup(-628534720);
        string insideClass = EmbeddedStrings.Lookup(-628534660);

        if (position == DropPosition.Before)
        {
            if (row.Classes.Contains(afterClass))
            {
                row.Classes.Remove(afterClass);
            }
            if (row.Classes.Contains(insideClass))
            {
                row.Classes.Remove(insideClass);
            }
            if (!row.Classes.Contains(beforeClass))
            {
                row.Classes.Add(beforeClass);
            }
        }
        else if (position == DropPosition.After)
        {
            if (row.Classes.Contains(beforeClass))
            {
                row.Classes.Remove(beforeClass);
            }
            if (row.Classes.Contains(insideClass))
            {
                row.Classes.Remove(insideClass);
            }
            if (!row.Classes.Contains(afterClass))
            {
                row.Classes.Add(afterClass);
            }
        }
        else if (position == DropPosition.Inside)
        {
            if (row.Classes.Contains(beforeClass))
            {
                row.Classes.Remove(beforeClass);
            }
            if (row.Classes.Contains(afterClass))
            {
                row.Classes.Remove(afterClass);
            }
            if (!row.Classes.Contains(insideClass))
            {
                row.Classes.Add(insideClass);
            }
        }
        else
        {
            if (row.Classes.Contains(beforeClass))
            {
                row.Classes.Remove(beforeClass);
            }
            if (row.Classes.Contains(afterClass))
            {
                row.Classes.Remove(afterClass);
            }
            if (row.Classes.Contains(insideClass))
            {
                row.Classes.Remove(insideClass);
            }
        }
    }

    /// <summary>
    /// Removes all three position classes from every row found in the grid's rows presenter,
    /// skipping excludedRow; passing null clears every row.
    /// </summary>
    public static void ClearDropClasses(DataGrid dataGrid, DataGridRow? excludedRow)
    {
        string beforeClass = EmbeddedStrings.Lookup(-628534675);
        string afterClass = EmbeddedStrings.Lookup(-628534720);
        string insideClass = EmbeddedStrings.Lookup(-628534660);

        foreach (DataGridRow row in EnumerateRows(dataGrid))
        {
            if (row == excludedRow)
            {
                continue;
            }

            if (row.Classes.Contains(beforeClass))
            {
                row.Classes.Remove(beforeClass);
            }
            if (row.Classes.Contains(afterClass))
            {
                row.Classes.Remove(afterClass);
            }
            if (row.Classes.Contains(insideClass))
            {
                row.Classes.Remove(insideClass);
            }
        }
    }

    /// <summary>
    /// Yields rows lazily from the first DataGridRowsPresenter in the grid's visual tree; only rows
    /// that are currently its children are visited, and a grid without a presenter yields nothing.
    /// </summary>
    public static IEnumerable<DataGridRow> EnumerateRows(DataGrid dataGrid)
    {
        var rowsPresenter = FindRowsPresenter(dataGrid);
        if (rowsPresenter is null)
        {
            yield break;
        }

        foreach (Control child in rowsPresenter.Children)
        {
            if (child is DataGridRow row)
            {
                yield return row;
            }
        }
    }

    /// <summary>
    /// Depth-first search that returns the first DataGridRowsPresenter, testing each child before
    /// descending into it; it returns null if the subtree has none.
    /// </summary>
    public static DataGridRowsPresenter? FindRowsPresenter(Visual visual)
    {
        foreach (Visual child in visual.GetVisualChildren())
        {
            if (child is DataGridRowsPresenter presenter)
            {
                return presenter;
            }

            var nestedPresenter = FindRowsPresenter(child);
            if (nestedPresenter is not null)
            {
                return nestedPresenter;
            }
        }

        return null;
    }

    /// <summary>
    /// Walks logical parents starting from element itself and tests at most 16 elements, the
    /// element and 15 ancestors, returning null if no T is found in that range. Once the parent
    /// chain runs out, current stays null and the loop only counts down.
    /// </summary>
    public static T? FindAncestor<T>(StyledElement element) where T : class
    {
        int depth = 0;
        int maxDepth = 16;
        StyledElement? current = element;
        while (depth++ < maxDepth)
        {
            if (current is T match)
            {
                return match;
            }

            current = current?.Parent;
        }

        return default;
    }

    /// <summary>
    /// The row under the pointer and where the drop lands on it: the top quarter of the row drops
    /// before it, the bottom quarter after it, the rest inside it. Off any row there is no target.
    /// </summary>
    public static (DataGridRow?, DropPosition) ResolveDropTarget(DragEventArgs e)
    {
        // e.Source is the innermost element under the pointer, often a cell's content, so the row
        // is found by walking up from it.
        if (e.Source is not StyledElement source || FindAncestor<DataGridRow>(source) is not { } row)
        {
            return (null, DropPosition.None);
        }

        // Example: for a row 24 high, y below 6 drops before, y above 18 drops after, and y from 6
        // to 18 inclusive drops inside.
        double y = e.GetPosition(row).Y;
        double height = row.Bounds.Height;
        if (y < height / 4)
        {
            return (row, DropPosition.Before);
        }

        if (y > height * 3 / 4)
        {
            return (row, DropPosition.After);
        }

        return (row, DropPosition.Inside);
    }
}
