/*
 * Code-behind for the main window. It shows a loading overlay, starts WebView2 hosting once the
 * window has loaded, and passes WebAppHost's status messages through a translation step into the
 * status text. The overlay stays up until a status reports ready, failure or an error.
 */
using System.Windows;
using HaeltBis.Desktop.Services;

namespace HaeltBis.Desktop;

public partial class MainWindow : Window
{
    private readonly DesktopShellI18n.ShellStrings _texts = DesktopShellI18n.Resolve();

    public MainWindow()
    {
        InitializeComponent();
        // The named elements used here exist only after InitializeComponent, so this order is
        // required.
        ApplyShellTexts();
        Loaded += OnLoadedAsync;
    }

    private void ApplyShellTexts()
    {
        LoadingTitle.Text = _texts.LoadingTitle;
        LoadingSubtitle.Text = _texts.LoadingSubtitle;
        StatusText.Text = _texts.StatusInit;
    }

    private async void OnLoadedAsync(object sender, RoutedEventArgs e)
    {
        try
        {
            SetStatus(_texts.StatusInit);
            await WebAppHost.InitializeAsync(
                AppWebView,
                SetStatus
            );
        }
        catch (Exception ex)
        {
            // The German prefix is deliberate: LocalizeStatus and SetStatus recognise error texts
            // by it.
            SetStatus($"Fehler: {ex.Message}");
            MessageBox.Show(
                ex.Message,
                _texts.ErrorTitle,
                MessageBoxButton.OK,
                MessageBoxImage.Error
            );
        }
    }

    /// <summary>
    /// Maps the exact German strings sent by WebAppHost to the resolved language. A status starting
    /// with "Fehler" has every "Fehler" replaced by "Error", and anything else passes through
    /// unchanged.
    /// </summary>
    private string LocalizeStatus(string status) =>
        status switch
        {
            "WebView2 wird initialisiert …" => _texts.StatusInit,
            "App wird geladen …" => _texts.StatusLoading,
            "Bereit" => _texts.StatusReady,
            "Navigation fehlgeschlagen" => _texts.StatusFailed,
            _ when status.StartsWith("Fehler") => status.Replace("Fehler", "Error", StringComparison.Ordinal),
            _ => status
        };

    private void SetStatus(string status)
    {
        // Dispatcher.Invoke lets status updates arrive from any thread; on the UI thread it runs
        // synchronously.
        Dispatcher.Invoke(() =>
        {
            var localized = LocalizeStatus(status);
            StatusText.Text = localized;
            // The raw status is tested too, so an error text hides the overlay whether or not it
            // was rewritten.
            if (
                localized == _texts.StatusReady ||
                localized == _texts.StatusFailed ||
                status.StartsWith("Fehler") ||
                status.StartsWith("Error")
            )
            {
                LoadingOverlay.Visibility = Visibility.Collapsed;
            }
        });
    }
}
