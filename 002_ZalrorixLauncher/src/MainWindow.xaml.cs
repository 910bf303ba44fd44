using System.Windows;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Zalrorix.Launcher.Bridge.Protocol;
using Zalrorix.Launcher.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zalrorix.Launcher;

/// <summary>
/// The launcher window: the page in a WebView2 over the cached background, a close button until
/// the page has loaded, and a tray icon that brings the window back after it was hidden.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Defaults to Hidden, so the page stays hidden until this is set to Visible.
    /// </summary>
    public static readonly DependencyProperty WebVisibilityProperty = DependencyProperty.Register(
        nameof(WebVisibility), typeof(Visibility), typeof(MainWindow), new PropertyMetadata(Visibility.Hidden));

    /// <summary>
    /// Defaults to true, so the window can be closed before the page has loaded.
    /// </summary>
    public static readonly DependencyProperty ShowWindowCloseButtonProperty = DependencyProperty.Register(
        nameof(ShowWindowCloseButton), typeof(bool), typeof(MainWindow), new PropertyMetadata(true));

    private readonly ProtocolProcessorRegistry processors = new();

    private readonly System.Windows.Forms.NotifyIcon trayIcon;

    public MainWindow()
    {
        InitializeComponent();
        DataContext = this;
        LoadBackground();

        // Processors are registered before the message handler and page source are set, so the
        // first message finds them.
        processors.Register();
        // Creation properties must be set before Source, because setting Source starts WebView2
        // creation.
        WebView.CreationProperties = new CoreWebView2CreationProperties
        {
            UserDataFolder = PathUtilities.WebViewCacheDir
        };
        // Fire-and-forget, because HandleMessage logs its own errors. A page message posted as a
        // plain string arrives as a JSON string literal, which JObject.Parse rejects, so the page
        // must post an object.
        WebView.WebMessageReceived += (_, e) => _ = processors.HandleMessage(e.WebMessageAsJson);
        WebView.Source = new Uri(ENV.PageUrl);

        trayIcon = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = Title,
            Visible = true
        };
        trayIcon.MouseClick += (_, _) => RecoverFromTray();
        // Disposing removes the tray icon when the window closes, so it does not stay in the
        // notification area.
        Closed += (_, _) => trayIcon.Dispose();
    }

    public Visibility WebVisibility
    {
        get => (Visibility)GetValue(WebVisibilityProperty);
        set => SetValue(WebVisibilityProperty, value);
    }

    public bool ShowWindowCloseButton
    {
        get => (bool)GetValue(ShowWindowCloseButtonProperty);
        set => SetValue(ShowWindowCloseButtonProperty, value);
    }

    /// <summary>
    /// Posts { "protocol": protocolName, "data": jsonData } to the page on the UI thread.
    /// </summary>
    public Task CallJs(string protocolName, string jsonData)
    {
        // jsonData must be valid JSON, or JToken.Parse throws before anything is dispatched. Plain
        // text has to be quoted.
        var message = new JObject
        {
            ["protocol"] = protocolName,
            ["data"] = JToken.Parse(jsonData)
        }.ToString(Formatting.None);
        // Before WebView2 is initialized, CoreWebView2 is null and the message is dropped.
        return Dispatcher.InvokeAsync(() => WebView.CoreWebView2?.PostWebMessageAsJson(message)).Task;
    }

    public void RecoverFromTray()
    {
        Show();
        // Show alone does not restore a minimized window.
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Activate();
        _ = JsUtilities.NotifyRecoverFromTray();
    }

    private void LoadBackground()
    {
        var path = PathUtilities.BackgroundCachePath;
        if (!File.Exists(path))
        {
            return;
        }

        try
        {
            // OnLoad lets update_background_url overwrite the file while it is shown.
            var image = new BitmapImage();
            // OnLoad reads the whole file during EndInit and keeps no handle open.
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.UriSource = new Uri(path);
            image.EndInit();
            BackgroundImage.Source = image;
        }
        catch (Exception e)
        {
            AppRuntime.CreateLogger<MainWindow>().LogWarning("Cannot load background image: " + e.Message);
        }
    }

    private void OnCloseButtonClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
