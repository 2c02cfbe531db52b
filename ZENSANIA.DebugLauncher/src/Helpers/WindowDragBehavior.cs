/*
 * Attached property that makes any UIElement a handle for dragging its window. Setting it true
 * subscribes a left-button handler that calls DragMove on the containing window, and setting it
 * false removes that handler. Values set on non-UIElements are ignored.
 */
using System.Windows;
using System.Windows.Input;

namespace ZENSANIA.DebugLauncher.Helpers;

/// <summary>
/// Default window drag handle behavior.
/// </summary>
public static class WindowDragBehavior
{
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(WindowDragBehavior),
            new PropertyMetadata(false, OnIsEnabledChanged));

    public static bool GetIsEnabled(DependencyObject element)
    {
        return (bool)element.GetValue(IsEnabledProperty);
    }

    public static void SetIsEnabled(DependencyObject element, bool value)
    {
        element.SetValue(IsEnabledProperty, value);
    }

    private static void OnIsEnabledChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
    {
        if (dependencyObject is not UIElement element)
        {
            return;
        }

        // WPF invokes this callback only when the value actually changes, so repeated true
        // assignments never subscribe the static handler twice.
        if (e.NewValue is true)
        {
            element.MouseLeftButtonDown += OnMouseLeftButtonDown;
        }
        else
        {
            element.MouseLeftButtonDown -= OnMouseLeftButtonDown;
        }
    }

    private static void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is down, hence the pressed-state check before
        // calling it.
        if (e.ButtonState != MouseButtonState.Pressed ||
            sender is not DependencyObject dependencyObject)
        {
            return;
        }

        // An element not yet inside a window gives null, and the drag is then skipped.
        Window.GetWindow(dependencyObject)?.DragMove();
    }
}
