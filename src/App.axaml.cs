/*
 * Avalonia application object: it loads its XAML, registers the view the router builds for each
 * page's view model, loads the access values and then gives the desktop lifetime its main window.
 * Logger and Updater are static, so every page reaches the same ones.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using ReactiveUI;
using Splat;
using BeldeBex.Models;
using BeldeBex.ViewModels;
using BeldeBex.Views;

namespace BeldeBex
{
    public class App : Application
    {
        public static IFullLogger Logger { get; } = new WrappingFullLogger(new ConsoleLogger { Level = LogLevel.Info });
        /// <summary>
        /// The modpack update that runs or last ran; the Updater page shows its progress.
        /// </summary>
        public static Updater? Updater { get; set; }

        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public override void OnFrameworkInitializationCompleted()
        {
            // The router finds each page's view through these registrations.
            Locator.CurrentMutable.Register(() => new HomeView(), typeof(IViewFor<HomeViewModel>));
            Locator.CurrentMutable.Register(() => new SettingsView(), typeof(IViewFor<SettingsViewModel>));
            Locator.CurrentMutable.Register(() => new UpdaterView(), typeof(IViewFor<UpdaterViewModel>));

            // Uses DataFolderPath/access.json when a downloaded copy exists, else the copy beside
            // the program. A missing or malformed file throws here, before any window is created.
            Access.Load();

            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                desktop.MainWindow = new MainWindow { DataContext = new MainWindowViewModel() };
            }

            base.OnFrameworkInitializationCompleted();
        }
    }
}
