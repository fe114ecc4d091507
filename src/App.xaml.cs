using System.Windows;
using RalneLix.Runtime;
using RalneLix.Settings;
using RalneLix.Translation;
using RalneLix.Translation.Providers;
using RalneLix.UI;
using RalneLix.Windows;

namespace RalneLix;

/// <summary>
/// Builds the app's parts once and joins them: selections from the watcher go to the coordinator,
/// which translates through the router and shows the popup or replaces the text.
/// </summary>
public partial class App : Application
{
    private SelectionWatcher? _watcher;
    private TranslationEngineRouter? _engine;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var settings = AppSettings.Load();
        _engine = new TranslationEngineRouter(settings);
        var popup = new TranslationPopup();
        var replacementService = new SelectionReplacementService();
        _watcher = new SelectionWatcher();
        var coordinator = new TranslationCoordinator(_engine, popup, replacementService, _watcher, settings, providerChanged: _ => settings.Save());

        _watcher.TextSelected += async (_, text) => await coordinator.HandleSelectionAsync(text);
        _watcher.Start();

        MainWindow = new MainWindow(settings);
        MainWindow.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _watcher?.Dispose();
        _engine?.Dispose();
        base.OnExit(e);
    }
}
