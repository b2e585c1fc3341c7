/*
 * Checks that DesktopShellI18n.Resolve picks its loading title and ready status from
 * CultureInfo.CurrentUICulture, setting that culture for each English and German case.
 */
using System.Globalization;
using HaeltBis.Desktop;
using Xunit;

namespace HaeltBis.Desktop.Tests;

public class DesktopShellI18nTests
{
    [Theory]
    [InlineData("en-US", "Loading Ha(e)ltBis …", "Ready")]
    [InlineData("de-DE", "Ha(e)ltBis wird geladen …", "Bereit")]
    public void Resolve_FolgtDerUiSprache(string culture, string loadingTitle, string statusReady)
    {
        var before = CultureInfo.CurrentUICulture;
        try
        {
            CultureInfo.CurrentUICulture = new CultureInfo(culture);
            var texts = DesktopShellI18n.Resolve();
            Assert.Equal(loadingTitle, texts.LoadingTitle);
            Assert.Equal(statusReady, texts.StatusReady);
        }
        finally
        {
            // Restored in finally so a failing assertion cannot leave later tests running under
            // the changed UI culture.
            CultureInfo.CurrentUICulture = before;
        }
    }
}
