/*
 * Hosts the web UI in a WebView2 control. Once the window loads, it creates a WebView2 environment
 * whose user data lives under the cache folder, maps local folders to virtual host names, attaches
 * the message bridge and navigates to the local index page. ReadyTask completes when the first
 * navigation succeeds. It faults if setup throws, navigation fails or the browser process fails
 * before then. Navigation to any other host is cancelled, and http or https links are handed to
 * the system shell. Clicks in a top-left strip of the browser drag or maximize the window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using GarriBex.Desktop.Web;
using GarriBex.Infrastructure.Logging;

namespace GarriBex.Desktop.Views
{
    /// <summary>
    /// Casca principal da UI Web (WebView2).
    /// </summary>
    public partial class WebShellWindow : Window
    {
        private WebAppBridge? _bridge;
        /// <summary>
        /// Counts WebView2 process failures; only the first two trigger a reload.
        /// </summary>
        private int _recoveries;

        public Task ReadyTask => _ready.Task;
        /// <summary>
        /// RunContinuationsAsynchronously stops awaiting code from running inline inside the
        /// WebView2 event handlers that complete this source.
        /// </summary>
        private readonly TaskCompletionSource<bool> _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public WebShellWindow(AppServices services)
        {
            InitializeComponent();

            // Setup waits for Loaded. This async handler relies on InitializeBrowserSafeAsync to
            // catch every exception.
            Loaded += async (_, _) => await InitializeBrowserSafeAsync(services);
            Closed += (_, _) => _bridge?.Dispose();

            Browser.PreviewMouseLeftButtonDown += OnBrowserPreviewMouseLeftButtonDown;
        }

        private async Task InitializeBrowserSafeAsync(AppServices services)
        {
            try
            {
                await InitializeBrowserAsync(services);
            }
            catch (Exception ex)
            {
                // Faults ReadyTask so awaiting callers see the error, then tells the user and
                // closes the window.
                _ready.TrySetException(ex);
                AppLogger.Error("WebUI", "Não foi possível inicializar o WebView2 shell.", ex);
                MessageBox.Show($"A interface moderna do GarriBex Studio não pôde ser iniciada.\n\n{ex.Message}\n\nRepare/instale o Microsoft Edge WebView2 Runtime e execute o Studio novamente.", "GarriBex Studio", MessageBoxButton.OK, MessageBoxImage.Error);
                Close();
            }
        }

        private void OnBrowserPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs args)
        {
            var point = args.GetPosition(Browser);
            // Only clicks within 46 pixels of the top, and left of the last 390 pixels of width,
            // are handled. For a 1200-pixel-wide browser that means X up to 810, and a width under
            // 390 gives a limit of 0.
            if (point.Y > 46 || point.X > Math.Max(0, Browser.ActualWidth - 390))
                return;

            try
            {
                if (args.ClickCount == 2)
                    WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
                else
                    DragMove();
                // Marking the click handled keeps it from reaching the page. The empty catch
                // swallows what DragMove throws when the left button is no longer down.
                args.Handled = true;
            }
            catch { }
        }

        private async Task InitializeBrowserAsync(AppServices services)
        {
            var webRoot = Path.Combine(AppContext.BaseDirectory, "WebUI");
            if (!Directory.Exists(webRoot))
                throw new DirectoryNotFoundException("Interface WebUI não encontrada: " + webRoot);

            var userData = Path.Combine(services.Paths.Cache, "WebView2");
            // This folder is passed to the environment below as its user data folder.
            Directory.CreateDirectory(userData);

            var environment = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, userData);
            await Browser.EnsureCoreWebView2Async(environment);

            var settings = Browser.CoreWebView2.Settings;
            settings.AreDefaultContextMenusEnabled = false;
            settings.AreDevToolsEnabled = false;
            settings.IsStatusBarEnabled = false;
            settings.IsZoomControlEnabled = false;
            settings.IsBuiltInErrorPageEnabled = true;
            settings.IsWebMessageEnabled = true;
            settings.IsNonClientRegionSupportEnabled = true;
            Browser.ZoomFactor = 1.0;

            // The UI and catalog images are served from local folders under virtual host names, so
            // index.html loads over https with no web server.
            Browser.CoreWebView2.SetVirtualHostNameToFolderMapping(
                "app.garribex.local",
                webRoot,
                Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind.Allow);

            Browser.CoreWebView2.SetVirtualHostNameToFolderMapping(
                "catalog.garribex.local",
                services.Paths.CatalogImages,
                Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind.Allow);

            _bridge = new WebAppBridge(services, Browser.CoreWebView2, this);
            // Messages posted by the page go to the bridge. The constructor disposes the bridge
            // when the window closes.
            Browser.CoreWebView2.WebMessageReceived += _bridge.OnWebMessageReceived;

            Browser.CoreWebView2.NavigationStarting += (_, args) =>
            {
                // Any absolute URI on another host is cancelled, and http or https ones open in
                // the default browser. Strings that do not parse as absolute URIs are not
                // cancelled.
                if (Uri.TryCreate(args.Uri, UriKind.Absolute, out var uri) &&
                    !string.Equals(uri.Host, "app.garribex.local", StringComparison.OrdinalIgnoreCase))
                {
                    args.Cancel = true;
                    if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                    {
                        try { Process.Start(new ProcessStartInfo(uri.ToString()) { UseShellExecute = true }); } catch { }
                    }
                }
            };

            Browser.CoreWebView2.ProcessFailed += (_, args) =>
            {
                AppLogger.Info("WebUI", $"WebView2 process failure: {args.ProcessFailedKind}");
                // A failure before the first navigation outcome faults ReadyTask. The reload is
                // queued with BeginInvoke instead of running inside this handler.
                if (!_ready.Task.IsCompleted)
                    _ready.TrySetException(new InvalidOperationException("O processo WebView2 falhou durante a inicialização."));
                // Post-increment means failures one and two see 0 and 1 and reload. From the third
                // failure on, nothing reloads.
                if (_recoveries++ < 2)
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try { Browser.Reload(); } catch { }
                    }));
                }
            };

            Browser.CoreWebView2.NavigationCompleted += (_, args) =>
            {
                if (args.IsSuccess)
                {
                    // TrySet means only the first outcome decides ReadyTask. Later reloads are
                    // only logged.
                    _ready.TrySetResult(true);
                    AppLogger.Info("WebUI", "Interface v4 carregada com sucesso.");
                }
                else
                {
                    var exception = new InvalidOperationException($"Falha navegando a interface local: {args.WebErrorStatus}");
                    AppLogger.Error("WebUI", "Falha de navegação local.", exception);
                    _ready.TrySetException(exception);
                }
            };

            // Navigation starts only after every handler is attached, so the first
            // NavigationCompleted is observed.
            Browser.Source = new Uri("https://app.garribex.local/index.html");
        }
    }
}
