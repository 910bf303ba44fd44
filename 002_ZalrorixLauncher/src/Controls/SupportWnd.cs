using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Zalrorix.Launcher.Controls;

/// <summary>
/// A transparent, borderless window owned by the control's window that shows FrontContent over the
/// control, because WPF content can't draw over the WebView2. It follows the control's screen
/// bounds and is shown and hidden with it.
/// </summary>
public class SupportWnd : Window
{
    private readonly SupportControl control;

    private Window? host;

    public SupportWnd(SupportControl control)
    {
        this.control = control;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.NoResize;
        // The DataContext follows the control's, so bindings in FrontContent resolve against the
        // control's data.
        SetBinding(DataContextProperty, new Binding(nameof(DataContext)) { Source = control });

        // The host window can only be found once the control has been loaded into it.
        control.Loaded += (_, _) => Attach();
        control.IsVisibleChanged += (_, _) => UpdateVisibility();
        control.SizeChanged += (_, _) => UpdateBounds();
    }

    public UIElement? FrontContent
    {
        get => Content as UIElement;
        set => Content = value;
    }

    private void Attach()
    {
        // Loaded can fire more than once, so the host and its handlers are hooked up only the
        // first time.
        if (host is not null)
        {
            return;
        }

        host = GetWindow(control);
        if (host is null)
        {
            return;
        }

        host.LocationChanged += (_, _) => UpdateBounds();
        host.StateChanged += (_, _) => UpdateVisibility();
        // Closing the host closes this window too, so it never outlives its owner.
        host.Closed += (_, _) => Close();
        UpdateVisibility();
    }

    private void UpdateVisibility()
    {
        if (host is { IsVisible: true, WindowState: not WindowState.Minimized } && control.IsVisible)
        {
            // The owner is set on the first show and keeps this window above its host.
            Owner ??= host;
            Show();
            UpdateBounds();
        }
        else
        {
            Hide();
        }
    }

    private void UpdateBounds()
    {
        var source = PresentationSource.FromVisual(control);
        // Skipped while hidden or before the control has a presentation source.
        if (!IsVisible || source?.CompositionTarget is null)
        {
            return;
        }

        // PointToScreen gives device pixels, and TransformFromDevice converts them to the WPF
        // units that Left and Top use. At 150% scaling, 300 pixels becomes 200.
        var topLeft = source.CompositionTarget.TransformFromDevice.Transform(control.PointToScreen(new Point(0, 0)));
        Left = topLeft.X;
        Top = topLeft.Y;
        Width = control.ActualWidth;
        Height = control.ActualHeight;
    }
}
