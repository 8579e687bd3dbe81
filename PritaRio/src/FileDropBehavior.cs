/*
 * Attached properties that turn an Avalonia control into a drop target for files and folders.
 * Assigning DropCommand wires it up, because its change handler enables dropping and attaches the
 * drag handlers. While an item is dragged over the control, IsFileDropEnabled shows whether the
 * dragged items match DropMode, so styles can react. A drop passes the matching items to the
 * command as a list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;

internal sealed class FileDropBehavior : AvaloniaObject
{
	public static readonly AttachedProperty<ICommand?> DropCommandProperty
		= AvaloniaProperty.RegisterAttached<FileDropBehavior, Control, ICommand?>(
			"DropCommand"
		);

	public static readonly AttachedProperty<ActivationMode> DropModeProperty
		= AvaloniaProperty.RegisterAttached<FileDropBehavior, Control, ActivationMode>(
			"DropMode",
			ActivationMode.Both
		);

	public static readonly AttachedProperty<bool> IsFileDropEnabledProperty
		= AvaloniaProperty.RegisterAttached<FileDropBehavior, Control, bool>(
			"IsFileDropEnabled"
		);

	/*****************************************************************************/

	static FileDropBehavior()
	{
		// Only a DropCommand change attaches handlers, so setting DropMode or IsFileDropEnabled on
		// its own leaves a control inert.
		DropCommandProperty.Changed.AddClassHandler<Control>(OnDropCommandChanged);
	}

	/*****************************************************************************/

	public FileDropBehavior()
	{
	}

	/*****************************************************************************/

	public static void SetDropCommand(AvaloniaObject obj, ICommand? value)
	{
		obj.SetValue(DropCommandProperty, value);
	}

	public static ICommand? GetDropCommand(AvaloniaObject obj)
	{
		return obj.GetValue(DropCommandProperty);
	}

	public static void SetDropMode(AvaloniaObject obj, ActivationMode value)
	{
		obj.SetValue(DropModeProperty, value);
	}

	public static ActivationMode GetDropMode(AvaloniaObject obj)
	{
		return obj.GetValue(DropModeProperty);
	}

	public static void SetIsFileDropEnabled(AvaloniaObject obj, bool value)
	{
		obj.SetValue(IsFileDropEnabledProperty, value);
	}

	public static bool GetIsFileDropEnabled(AvaloniaObject obj)
	{
		return obj.GetValue(IsFileDropEnabledProperty);
	}

	/*****************************************************************************/

	private static void OnDropCommandChanged(Control c, AvaloniaPropertyChangedEventArgs e)
	{
		_ = c.SetValue(DragDrop.AllowDropProperty, true);

		// Removing the handlers first keeps them from piling up when the command is reassigned,
		// since each change reruns this method.
		c.RemoveHandler(DragDrop.DragOverEvent, OnDragOver);
		c.RemoveHandler(DragDrop.DropEvent, OnDrop);
		c.RemoveHandler(DragDrop.DragLeaveEvent, OnDragLeave);

		// The trailing true makes each handler run even after a child control has marked the event
		// handled.
		c.AddHandler(
			DragDrop.DragOverEvent,
			OnDragOver,
			RoutingStrategies.Tunnel | RoutingStrategies.Bubble,
			true
		);

		c.AddHandler(
			DragDrop.DropEvent,
			OnDrop,
			RoutingStrategies.Tunnel | RoutingStrategies.Bubble,
			true
		);

		c.AddHandler(
			DragDrop.DragLeaveEvent,
			OnDragLeave,
			RoutingStrategies.Tunnel | RoutingStrategies.Bubble,
			true
		);
	}

	private static void OnDragOver(object? s, DragEventArgs e)
	{
		if (s is not Control c)
			return;

		var target = GetDropMode(c);
		var items = e.DataTransfer?.TryGetFiles();

		// File mode needs at least one file and Folder mode at least one folder, so a mixed drop
		// qualifies in either mode, while an unrecognized mode never qualifies.
		var success = items != null
			&& items.Length != 0
			&& ( target switch
				{
					ActivationMode.File => items.Any(x => x is IStorageFile),
					ActivationMode.Folder => items.Any(x => x is IStorageFolder),
					ActivationMode.Both => true,
					_ => false
				}
			);

		c.SetValue(IsFileDropEnabledProperty, success);
		e.DragEffects
			= success ? DragDropEffects.Copy : DragDropEffects.None;

		e.Handled = true;
	}

	private static void OnDragLeave(object? s, RoutedEventArgs e)
	{
		if (s is not Control c)
			return;

		c.SetValue(IsFileDropEnabledProperty, false);
	}

	private static async void OnDrop(object? s, DragEventArgs e)
	{
		if (s is not Control c)
			return;

		// The flag is cleared first so the highlight ends even when no command runs.
		c.SetValue(IsFileDropEnabledProperty, false);

		var cmd = GetDropCommand(c);
		if (cmd == null)
			return;

		var expected = GetDropMode(c);

		var items = e.DataTransfer.TryGetFiles();
		if (items == null)
			return;

		// Here an unrecognized mode accepts every item, and a mixed drop in File mode hands only
		// the files to the command.
		IEnumerable<IStorageItem> candidates = expected switch
		{
			ActivationMode.File => items.OfType<IStorageFile>(),
			ActivationMode.Folder => items.OfType<IStorageFolder>(),
			ActivationMode.Both => items,
			_ => items
		};
		var valid = candidates.ToList();

		// An empty list returns and leaves the event unhandled, while a list the command refuses
		// still marks the event handled.
		if (valid.Count == 0)
			return;
		if (cmd.CanExecute(valid))
			cmd.Execute(valid);

		e.Handled = true;
	}
}
