/*
 * Exercises the launcher after boot: the shell's router with its Home, Settings and Updater pages,
 * the Play flow, and the settings commands. Each UI test calls _Shell, which empties the whitelist
 * and waits for the shell. It then runs view-model commands and waits with TestSetup.Until on the
 * router or the visual tree. Error paths are read through _DialogTitle, which runs an action,
 * waits for a message dialog over the main window, closes it and returns its title. Paths are set
 * straight on the shared Settings store before the commands that read them.
 */
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using BeldeBex.Models;
using BeldeBex.UI.Converters;
using BeldeBex.UI.Dialogs;
using BeldeBex.ViewModels;
using BeldeBex.Views;
using ReactiveUI;

namespace BeldeBex.Tests;

public class PageTests
{
    /// <summary>
    /// A game folder under the test temp root; tests create it and point GamePath and ModpackPath
    /// at it.
    /// </summary>
    private static string Game => Path.Join(TestSetup.Temp, "game");

    /// <summary>
    /// Boots the launcher to its shell, with the whitelist empty.
    /// </summary>
    private static async Task<(MainWindow, ShellView)> _Shell()
    {
        TestSetup.Database("DELETE FROM whitelist;");
        var window = await TestSetup.StartLauncher();
        var shell = await TestSetup.Until(() => ((MainWindowViewModel)window.DataContext!).Child as ShellView);
        return (window, shell);
    }

    private static async Task<string?> _DialogTitle(MainWindow window, Action action)
    {
        action();
        var dialog = await TestSetup.Dialog<MessageDialog>(window);
        // Closing the dialog takes it off the window's owned windows, so the next Dialog wait
        // can't return this old one before the new one appears.
        dialog.Close();
        return dialog.ViewModel!.Title;
    }

    [AvaloniaFact]
    public async Task Shell_SwitchesPages_AndHomeShowsTheServer()
    {
        var (_, shellView) = await _Shell();
        var shell = shellView.ViewModel!;
        // Home is the router's first page after boot.
        var home = Assert.IsType<HomeViewModel>(shell.Router.GetCurrentViewModel());
        // The server fields are filled in later; ServerPlayers stays null until then, so waiting
        // on it avoids reading half-filled values.
        await TestSetup.Until(() => home.ServerPlayers);
        // These values match the arguments TestSetup passes to the server script.
        Assert.Equal(("Test Game", "Stratis", "3 / 40"), (home.ServerGame, home.ServerMap, home.ServerPlayers));
        // Ping varies from run to run, so only its unit is checked.
        Assert.EndsWith(" ms", home.ServerPing);
        Assert.NotNull(home.BackgroundBitmap);

        shell.NavigateToSettings.Execute().Subscribe();
        // Each navigation is confirmed by the page's view appearing in the visual tree, not just
        // by the router.
        await TestSetup.Until(() => shellView.GetVisualDescendants().OfType<SettingsView>().FirstOrDefault());
        shell.NavigateToUpdater.Execute().Subscribe();
        await TestSetup.Until(() => shellView.GetVisualDescendants().OfType<UpdaterView>().FirstOrDefault());
        shell.NavigateToHome.Execute().Subscribe();
        await TestSetup.Until(() => shellView.GetVisualDescendants().OfType<HomeView>().FirstOrDefault());
    }

    [AvaloniaFact]
    public async Task Play_ChecksTheFolders_ThenSyncsTheModpackAndStartsTheGame()
    {
        var (window, shellView) = await _Shell();
        var shell = shellView.ViewModel!;
        var home = (HomeViewModel)shell.Router.GetCurrentViewModel();
        Directory.CreateDirectory(Game);
        // The failing checks are met one at a time: no game folder, a folder path that doesn't
        // exist, and an existing folder without the executable. Then comes no modpack folder.
        Settings.Set<string?>("GamePath", null);
        Assert.Equal("Game folder not set", await _DialogTitle(window, () => home.StartGame.Execute().Subscribe()));
        Settings.Set("GamePath", Path.Join(Game, "moved"));
        Assert.Equal("No file named arma3_x64.exe", await _DialogTitle(window, () => home.StartGame.Execute().Subscribe()));
        Settings.Set("GamePath", Game);
        Assert.Equal("No file named arma3_x64.exe", await _DialogTitle(window, () => home.StartGame.Execute().Subscribe()));
        // Overwrite is on so a copy left from an earlier test doesn't fail the copy.
        File.Copy(Path.Join(TestSetup.Repo, "stubs", "game", "arma3_x64.exe"), Path.Join(Game, "arma3_x64.exe"), true);
        Settings.Set<string?>("ModpackPath", null);
        Assert.Equal("Modpack folder not set", await _DialogTitle(window, () => home.StartGame.Execute().Subscribe()));

        // The modpack goes into the game folder itself.
        Settings.Set("ModpackPath", Game);
        string arguments = Path.Join(TestSetup.Home, "game-arguments.txt");
        // The file is deleted so that its reappearance proves this launch started the game.
        File.Delete(arguments);
        home.StartGame.Execute().Subscribe();
        // Play switches to the updater page at once, before the sync has finished.
        Assert.IsType<UpdaterViewModel>(shell.Router.GetCurrentViewModel());
        await TestSetup.Until(() => File.Exists(arguments) ? arguments : null);
        // The packed b.pbo.gz on the server ends up unpacked, so the modpack sync ran.
        Assert.True(File.Exists(Path.Join(Game, "@mod_b", "addons", "b.pbo")));
        // The game gets each mod folder under the modpack path joined by ';', followed by the
        // server's address and port on their own lines.
        Assert.Contains($"-mod={Game}/@mod_a;{Game}/@mod_b\n-connect=127.0.0.1\n-port=2302", File.ReadAllText(arguments));
        // After the game starts, the router is back on Home.
        Assert.IsType<HomeViewModel>(shell.Router.GetCurrentViewModel());
    }

    [AvaloniaFact]
    public async Task UpdaterPage_StopEndsTheUpdate_AndAnErrorLandsOnSettings()
    {
        var (window, shellView) = await _Shell();
        var shell = shellView.ViewModel!;
        // A fresh folder, so an @mod_a folder could only come from this run's sync.
        string modpack = Directory.CreateTempSubdirectory().FullName;
        // The executable lets the folder checks pass, so Play reaches the sync.
        File.Copy(Path.Join(TestSetup.Repo, "stubs", "game", "arma3_x64.exe"), Path.Join(modpack, "arma3_x64.exe"));
        Settings.Set("GamePath", modpack);
        Settings.Set("ModpackPath", modpack);

        ((HomeViewModel)shell.Router.GetCurrentViewModel()).StartGame.Execute().Subscribe();
        ((UpdaterViewModel)shell.Router.GetCurrentViewModel()).Stop.Execute().Subscribe();
        // Stop returns to Home, and no mod folder was left behind.
        await TestSetup.Until(() => shell.Router.GetCurrentViewModel() as HomeViewModel);
        Assert.False(Directory.Exists(Path.Join(modpack, "@mod_a")));

        string repository = Path.Join(TestSetup.Data, "modpack", "repository.json");
        // A file path that climbs out of the modpack folder makes the sync fail.
        File.WriteAllText(repository, "{ \"Files\": [ { \"Path\": \"../escape.txt\", \"Size\": 1 } ] }");
        try
        {
            // The failure shows Update failed, and the router then moves to Settings.
            Assert.Equal("Update failed", await _DialogTitle(window, () => ((HomeViewModel)shell.Router.GetCurrentViewModel()).StartGame.Execute().Subscribe()));
            await TestSetup.Until(() => shell.Router.GetCurrentViewModel() as SettingsViewModel);
        }
        finally
        {
            // Removes the written file so later modpack syncs don't meet the escaping path.
            File.Delete(repository);
        }
    }

    [AvaloniaFact]
    public async Task Settings_SaveTheFoldersAndTheSteamId()
    {
        var (_, shellView) = await _Shell();
        Settings.Set("GamePath", Game);
        Settings.Set("ModpackPath", Game);
        // A new view model over the same shell reads the current values from Settings.
        var settings = new SettingsViewModel(shellView.ViewModel!);
        // The about text carries the launcher version that SelfUpdater also compares.
        Assert.Contains("7.0.0", settings.AboutApplication);
        string saved = Path.Join(Settings.DataFolderPath, "settings.json");

        // game.json links the modpack folder to the game folder.
        await settings.RemoveGamePathCommand.Execute();
        // Both folders are cleared in memory and written to settings.json as nulls by the one
        // command.
        Assert.Equal((null, null), (settings.GamePath, settings.ModpackPath));
        Assert.Contains("\"ModpackPath\": null", File.ReadAllText(saved));
        Assert.Contains("\"GamePath\": null", File.ReadAllText(saved));

        // The ID comes from the Steam folder linked into the test home.
        await settings.GetSteamIDCommand.Execute();
        Assert.Equal(76561198012345678, settings.SteamID);
        Assert.Contains("\"SteamID\": 76561198012345678", File.ReadAllText(saved));
        await settings.RemoveSteamIDCommand.Execute();
        // Removing the ID saves 0 rather than null.
        Assert.Contains("\"SteamID\": 0", File.ReadAllText(saved));
    }

    [AvaloniaFact]
    public async Task Settings_OpenTheRadioPlugin_OrShowWhatIsMissing()
    {
        var (window, shellView) = await _Shell();
        var shell = shellView.ViewModel!;
        shell.NavigateToSettings.Execute().Subscribe();
        var settings = (SettingsViewModel)shell.Router.GetCurrentViewModel();
        // Waits until the settings view is loaded, not just present in the tree, before running
        // its commands.
        await TestSetup.Until(() => shellView.GetVisualDescendants().OfType<SettingsView>().FirstOrDefault(view => view.IsLoaded));

        // The plugin lives in the local boot folder that the boot sync filled.
        string plugin = Path.Join(Settings.DataFolderPath, "boot", "task_force_radio.ts3_plugin");
        await settings.InstallTaskForceRadioCommand.Execute();
        string opened = Path.Join(TestSetup.Home, "opened.txt");
        // The opener command on PATH writes the path it was asked to open into opened.txt; Trim
        // drops surrounding whitespace such as a trailing newline.
        Assert.Equal(plugin, (await TestSetup.Until(() => File.Exists(opened) ? File.ReadAllText(opened) : null)).Trim());

        // With the plugin gone from the boot folder, the same command shows a dialog titled Task
        // Force Radio instead.
        File.Delete(plugin);
        Assert.Equal("Task Force Radio", await _DialogTitle(window, () => settings.InstallTaskForceRadioCommand.Execute().Subscribe()));

        string steam = Path.Join(TestSetup.Home, ".steam");
        // Moving .steam aside makes reading the Steam ID fail with a dialog titled Steam; the
        // finally block moves it back for later tests.
        Directory.Move(steam, steam + ".away");
        try
        {
            Assert.Equal("Steam", await _DialogTitle(window, () => settings.GetSteamIDCommand.Execute().Subscribe()));
        }
        finally
        {
            Directory.Move(steam + ".away", steam);
        }
    }

    [Fact]
    public void LocalizationConverter_GivesTheEnglishString_OrTheKey()
    {
        // A known key gives its English string, and an unknown key comes back unchanged.
        Assert.Equal("Home", LocalizationConverter.Convert("shell.home"));
        Assert.Equal("no.such.key", LocalizationConverter.Convert("no.such.key"));
    }
}
