/*
 * Sets up the WebView2 control to run the bundled web app from a virtual HTTPS host mapped to the
 * wwwroot folder beside the executable. InitializeAsync prepares a per-user data folder, the
 * environment and the settings, and marks the page as desktop-hosted. It then routes every request
 * for the virtual host through HandleWebResourceRequestedAsync and navigates to StartUrl. That
 * handler tries the API proxy first, then a file under wwwroot/app, then index.html for
 * extensionless app routes. Progress goes out as German status strings that MainWindow translates.
 */
using System.IO;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace HaeltBis.Desktop.Services;

public static class WebAppHost
{
    public const string VirtualHost = "app.haeltbis.local";
    public const string StartUrl = $"https://{VirtualHost}/app/index.html";

    public static string WwwRootPath => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "wwwroot"));

    public static async Task InitializeAsync(
        WebView2 webView,
        Action<string>? statusChanged = null,
        CancellationToken cancellationToken = default
    )
    {
        var localData = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "HaeltBis",
            "WebView2"
        );
        // CreateDirectory does nothing when the folder already exists, so repeated starts reuse
        // the same WebView2 profile.
        Directory.CreateDirectory(localData);

        // These German literals are matched exactly by MainWindow.LocalizeStatus; a text changed
        // here but not there stays untranslated.
        statusChanged?.Invoke("WebView2 wird initialisiert …");
        var environment = await CoreWebView2Environment.CreateAsync(userDataFolder: localData);
        await webView.EnsureCoreWebView2Async(environment);

        var core = webView.CoreWebView2 ?? throw new InvalidOperationException("WebView2 konnte nicht gestartet werden.");
        core.Settings.AreDevToolsEnabled = true;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsZoomControlEnabled = true;

        // Runs before the page's own scripts on every document, so the web app can detect that it
        // is inside the desktop shell.
        await core.AddScriptToExecuteOnDocumentCreatedAsync(
            "window.haeltbisDesktop = true;"
        );

        var wwwRoot = WwwRootPath;
        var appRoot = Path.Combine(wwwRoot, "app");
        // Missing build output throws here, before navigation, and MainWindow shows the message in
        // its error dialog.
        if (!Directory.Exists(appRoot))
        {
            throw new DirectoryNotFoundException(
                $"App-Dateien fehlen unter {appRoot}. Bitte zuerst „npm run build:desktop“ ausführen und Projekt neu bauen."
            );
        }

        core.SetVirtualHostNameToFolderMapping(
            VirtualHost,
            wwwRoot,
            CoreWebView2HostResourceAccessKind.Allow
        );

        // Without this filter, WebResourceRequested is not raised for the virtual host, so neither
        // the API proxy nor the file handlers would run.
        core.AddWebResourceRequestedFilter(
            $"https://{VirtualHost}/*",
            CoreWebView2WebResourceContext.All,
            CoreWebView2WebResourceRequestSourceKinds.All
        );

        core.WebResourceRequested += (_, args) =>
        {
            // The deferral is taken synchronously inside the event, which lets the asynchronous
            // handler set the response later.
            var deferral = args.GetDeferral();
            _ = HandleWebResourceRequestedAsync(core, args, deferral, cancellationToken);
        };

        core.NavigationCompleted += (_, args) =>
        {
            // A failed navigation sends two statuses in a row; the second, beginning with
            // "Fehler", is the one left in the status line.
            statusChanged?.Invoke(args.IsSuccess ? "Bereit" : "Navigation fehlgeschlagen");
            if (!args.IsSuccess)
            {
                statusChanged?.Invoke($"Fehler {args.WebErrorStatus}");
            }
        };

        statusChanged?.Invoke("App wird geladen …");
        core.Navigate(StartUrl);
    }

    private static async Task HandleWebResourceRequestedAsync(
        CoreWebView2 core,
        CoreWebView2WebResourceRequestedEventArgs args,
        CoreWebView2Deferral deferral,
        CancellationToken cancellationToken
    )
    {
        try
        {
            var uri = new Uri(args.Request.Uri);
            if (!string.Equals(uri.Host, VirtualHost, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var env = core.Environment;
            var apiResponse = await DesktopApiProxy.TryHandleAsync(env, args.Request, cancellationToken);
            if (apiResponse is not null)
            {
                args.Response = apiResponse;
                return;
            }

            var fileResponse = TryServeStaticFile(env, args.Request);
            if (fileResponse is not null)
            {
                args.Response = fileResponse;
                return;
            }

            var fallback = TryCreateSpaFallback(env, args.Request);
            if (fallback is not null)
            {
                args.Response = fallback;
            }
        }
        finally
        {
            // Completing in finally keeps a request from staying pending when a handler throws. If
            // no Response was set, WebView2 continues with its default handling.
            deferral.Complete();
        }
    }

    /// <summary>
    /// Serves GET requests for /app and /app/ paths from wwwroot/app. An empty remainder, or one
    /// ending in '/', becomes index.html, so /app/recipes/ serves the app's root index.html.
    /// </summary>
    private static CoreWebView2WebResourceResponse? TryServeStaticFile(
        CoreWebView2Environment environment,
        CoreWebView2WebResourceRequest request
    )
    {
        if (!string.Equals(request.Method, "GET", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var path = new Uri(request.Uri).AbsolutePath;

        if (!path.StartsWith("/app/", StringComparison.OrdinalIgnoreCase)
            && !path.Equals("/app", StringComparison.OrdinalIgnoreCase)
            && !path.Equals("/app/index.html", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var relative = path.StartsWith("/app/", StringComparison.OrdinalIgnoreCase)
            ? path["/app/".Length..]
            : string.Empty;

        if (string.IsNullOrEmpty(relative) || relative.EndsWith('/'))
        {
            relative = "index.html";
        }

        var wwwRoot = WwwRootPath;
        var filePath = Path.GetFullPath(
            Path.Combine(wwwRoot, "app", relative.Replace('/', Path.DirectorySeparatorChar))
        );
        var appRoot = Path.GetFullPath(Path.Combine(wwwRoot, "app"));

        // GetFullPath has already resolved any '..' segments, and a path outside wwwroot/app
        // returns null instead of a file.
        if (!filePath.StartsWith(appRoot, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        if (!File.Exists(filePath))
        {
            return null;
        }

        return ServeFile(environment, filePath, GuessContentType(filePath));
    }

    /// <summary>
    /// Runs only after no file matched. A GET to /app, or to an /app/ path without an extension
    /// such as /app/inventory/42, gets index.html so client-side routes load the app;
    /// /app/missing.js returns null.
    /// </summary>
    private static CoreWebView2WebResourceResponse? TryCreateSpaFallback(
        CoreWebView2Environment environment,
        CoreWebView2WebResourceRequest request
    )
    {
        if (!string.Equals(request.Method, "GET", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var path = new Uri(request.Uri).AbsolutePath;
        if (!path.StartsWith("/app/", StringComparison.OrdinalIgnoreCase)
            && !path.Equals("/app", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var relative = path.StartsWith("/app/", StringComparison.OrdinalIgnoreCase)
            ? path["/app/".Length..]
            : string.Empty;

        if (!string.IsNullOrEmpty(relative) && Path.HasExtension(relative))
        {
            return null;
        }

        var indexPath = Path.Combine(WwwRootPath, "app", "index.html");
        return ServeFile(environment, indexPath, "text/html; charset=utf-8");
    }

    private static string GuessContentType(string filePath)
    {
        // Lowercasing makes extension matching case-insensitive; unknown extensions get
        // application/octet-stream.
        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        return extension switch
        {
            ".html" => "text/html; charset=utf-8",
            ".js" => "application/javascript; charset=utf-8",
            ".css" => "text/css; charset=utf-8",
            ".svg" => "image/svg+xml",
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".webp" => "image/webp",
            ".json" => "application/json; charset=utf-8",
            ".webmanifest" => "application/manifest+json; charset=utf-8",
            ".woff2" => "font/woff2",
            ".woff" => "font/woff",
            ".txt" => "text/plain; charset=utf-8",
            _ => "application/octet-stream"
        };
    }

    private static CoreWebView2WebResourceResponse ServeFile(
        CoreWebView2Environment environment,
        string filePath,
        string contentType
    )
    {
        // A missing file gets an empty 404. Otherwise the whole file is read into memory and sent
        // with no-cache, so the browser revalidates it before reuse.
        if (!File.Exists(filePath))
        {
            return environment.CreateWebResourceResponse(
                new MemoryStream(Array.Empty<byte>()),
                404,
                "Not Found",
                string.Empty
            );
        }

        return environment.CreateWebResourceResponse(
            new MemoryStream(File.ReadAllBytes(filePath)),
            200,
            "OK",
            $"Content-Type: {contentType}\r\nCache-Control: no-cache\r\n"
        );
    }
}
