/*
 * Defines an attached boolean property for Buttons. While it is true, a left pointer press on the
 * button opens the button's MenuFlyout right away.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;

internal sealed class ButtonFlyoutBehavior : AvaloniaObject
{
    public static readonly AttachedProperty<bool> IsFlyoutOnClickProperty =
        AvaloniaProperty.RegisterAttached<Button, bool>("OpenOnTouch", typeof(ButtonFlyoutBehavior));

    static ButtonFlyoutBehavior()
    {
        // The handler is always removed before it may be added again. Setting true twice therefore
        // never subscribes twice, and setting false detaches it. Owners that are not Buttons are
        // ignored.
        IsFlyoutOnClickProperty.Changed.AddClassHandler<AvaloniaObject>((sender, args) =>
        {
            if (sender is Button button)
            {
                button.PointerPressed -= Button_PointerPressed;

                if (args.NewValue is true)
                {
                    button.PointerPressed += Button_PointerPressed;
                }
            }
        });
    }

    public static bool GetIsFlyoutOnClick(Button element)
    {
        return element.GetValue(IsFlyoutOnClickProperty);
    }

    public static void SetIsFlyoutOnClick(Button element, bool value)
    {
        element.SetValue(IsFlyoutOnClickProperty, value);
    }

    private static void Button_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is Button button)
        {
            // Check if left mouse or touch/pen press
            if (e.GetCurrentPoint(button).Properties.IsLeftButtonPressed)
            {
                // If the button has a MenuFlyout, show it
                if (button.Flyout is Avalonia.Controls.MenuFlyout flyout)
                {
                    // Flyouts of any other type are not opened here.
                    flyout.ShowAt(button);
                }
            }
        }
    }
}
