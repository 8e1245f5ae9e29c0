/*
 * Checks startup: the splash was shown and is now hidden, the main window answers a stats message,
 * and Wi-Fi onboarding shows exactly when NetworkSetup finds no candidates.
 */
namespace MotoTaller.Cliente.Tests;

[Collection("desktop")]
public sealed class StartTests(Desktop desktop)
{
    [Fact]
    public void StartsThroughTheSplashAndTheMainWindowAnswersThePage()
    {
        Assert.True(desktop.SplashShown);
        Assert.False(desktop.Ui(() => Application.OpenForms.Cast<Form>().Any(s => s.GetType().Name == "SplashForm" && s.Visible)));
        Assert.True(desktop.Send(new { action = "stats" }).GetProperty("ok").GetBoolean());
        Assert.Equal(!NetworkSetup.Candidates().Any(), desktop.WifiOnboardingShown);
    }
}
