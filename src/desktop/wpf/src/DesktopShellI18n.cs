/*
 * Picks one of two fixed sets of shell texts, English or German, from the current UI culture;
 * MainWindow reads the set once and uses it for the loading overlay, the status line and the error
 * dialog title.
 */
using System.Globalization;

namespace HaeltBis.Desktop;

/// Minimal UI-Texte im Rahmen und Ladebildschirm (folgen der Windows-/Prozess-Sprache).
public static class DesktopShellI18n
{
    /// <summary>
    /// Only the two-letter language "en" selects English; every other culture, the invariant one
    /// included, gets German.
    /// </summary>
    public static ShellStrings Resolve() =>
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "en" ? En : De;

    private static readonly ShellStrings De = new(
        LoadingTitle: "Ha(e)ltBis wird geladen …",
        LoadingSubtitle: "Lokale App · Vorrat bleibt auf diesem PC",
        StatusInit: "WebView2 wird initialisiert …",
        StatusLoading: "App wird geladen …",
        StatusReady: "Bereit",
        StatusFailed: "Navigation fehlgeschlagen",
        ErrorTitle: "Ha(e)ltBis Desktop"
    );

    private static readonly ShellStrings En = new(
        LoadingTitle: "Loading Ha(e)ltBis …",
        LoadingSubtitle: "Local app · your pantry stays on this PC",
        StatusInit: "Initializing WebView2 …",
        StatusLoading: "Loading app …",
        StatusReady: "Ready",
        StatusFailed: "Navigation failed",
        ErrorTitle: "Ha(e)ltBis Desktop"
    );

    public record ShellStrings(
        string LoadingTitle,
        string LoadingSubtitle,
        string StatusInit,
        string StatusLoading,
        string StatusReady,
        string StatusFailed,
        string ErrorTitle
    );
}
