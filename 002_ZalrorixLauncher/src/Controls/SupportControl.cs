/*
 * Offers two UIElement slots: Back becomes this control's own Content, while Front is handed to a
 * SupportWnd created once per control with a reference back to it. Changes arrive through
 * dependency-property callbacks that route to instance methods.
 */
using System.Windows;
using System.Windows.Controls;

namespace Zalrorix.Launcher.Controls;

public class SupportControl : UserControl
{
    public static readonly DependencyProperty BackProperty = DependencyProperty.Register(nameof(Back),
        typeof(UIElement), typeof(SupportControl), new PropertyMetadata(null,
            (o, args) => { BackChangedCallback(o, args); }));
    
    public static readonly DependencyProperty FrontProperty = DependencyProperty.Register(nameof(Front),
        typeof(UIElement), typeof(SupportControl), new PropertyMetadata(null,
            (o, args) => { FrontChangedCallback(o, args); }));

    private readonly SupportWnd _frontWindow;

    public SupportControl()
    {
        _frontWindow = new SupportWnd(this);
    }

    private static void BackChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only UIElement new values are applied; setting the property to null leaves the element
        // shown before in place.
        if (d is not SupportControl control) return;
        if (e.NewValue is UIElement value)
        {
            control.BackChange(value);
        }
    }

    public UIElement Back
    {
        get => (UIElement)GetValue(BackProperty);
        set => SetValue(BackProperty, value);
    }

    private void BackChange(UIElement value)
    {
        Content = value;
    }
    
    private static void FrontChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not SupportControl control) return;
        if(e.NewValue is UIElement value)
        {
            control.FrontChange(value);
        }
    }

    public UIElement Front
    {
        get => (UIElement)GetValue(FrontProperty);
        set => SetValue(FrontProperty, value);
    }

    private void FrontChange(UIElement value)
    {
        // The window is created in the constructor, so it is never null when this runs, whether
        // Front is set before or after the control loads.
        _frontWindow.FrontContent = value;
    }
}
