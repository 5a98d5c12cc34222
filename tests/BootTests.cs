/*
 * Drives the launcher's boot in the headless Avalonia session and checks what it leaves behind:
 * the local boot folder mirrored from the server, access.json copied, the splash finished and the
 * shell shown. Each test resets the access lists through TestSetup.Database and opens a new main
 * window with TestSetup.StartLauncher. It then polls with TestSetup.Until or TestSetup.Dialog
 * instead of awaiting the boot. Tests that move or rewrite a served file restore it in a finally
 * block, because all tests share one served data folder and one settings file and run one at a
 * time.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using BeldeBex.Models;
using BeldeBex.UI.Dialogs;
using BeldeBex.UI.ViewModels;
using BeldeBex.ViewModels;
using BeldeBex.Views;

namespace BeldeBex.Tests;

public class BootTests
{
    /// <summary>
    /// The launcher's local copy of the server's boot folder, under the settings data folder; it is
    /// compared with TestSetup.Data/boot.
    /// </summary>
    private static string Boot => Path.Join(Settings.DataFolderPath, "boot");

    [AvaloniaFact]
    public async Task Boot_SyncsTheBootFolderAndAccess_ThenShowsTheShell()
    {
        // With both lists empty, the whitelist check lets the boot through to the shell.
        TestSetup.Database("DELETE FROM whitelist; DELETE FROM banlist;");
        Directory.CreateDirectory(Boot);
        // The server doesn't list this file, so the boot sync has to delete it, as checked below.
        File.WriteAllText(Path.Join(Boot, "stray.txt"), "not on the server");

        var window = await TestSetup.StartLauncher();
        var viewModel = (MainWindowViewModel)window.DataContext!;
        Assert.Equal("BeldeBex Launcher", window.Title);
        // The splash is taken now, before the boot replaces it, so its view model can still be
        // read once the shell is up.
        var splash = Assert.IsType<SplashScreenView>(viewModel.Child);

        // The shell replacing the splash as the child marks the end of the boot; Until gives up
        // after its default 30 seconds.
        await TestSetup.Until(() => viewModel.Child as ShellView);
        // A byte comparison shows the icon was copied exactly, not just created.
        Assert.Equal(File.ReadAllBytes(Path.Join(TestSetup.Data, "boot", "icon.png")), File.ReadAllBytes(Path.Join(Boot, "icon.png")));
        Assert.False(File.Exists(Path.Join(Boot, "stray.txt")));
        Assert.Equal(File.ReadAllText(Path.Join(TestSetup.Data, "access.json")), File.ReadAllText(Path.Join(Settings.DataFolderPath, "access.json")));
        Assert.NotNull(splash.ViewModel!.Icon);
        Assert.Equal(100, splash.ViewModel.Progress);

        // A failure that no step catches, here access.json missing on the server, shows the error.
        string access = Path.Join(TestSetup.Data, "access.json");
        // Moving the file out of the served folder takes it off the server for the second launch
        // only; the finally block moves it back so later boots work.
        File.Move(access, access + ".away");
        try
        {
            // StartLauncher first waits for the previous window's boot to end, so this dialog
            // belongs to the new boot.
            var dialog = await TestSetup.Dialog<MessageDialog>(await TestSetup.StartLauncher());
            Assert.Equal("Unexpected error", dialog.ViewModel!.Title);
        }
        finally
        {
            File.Move(access + ".away", access);
        }
    }

    [AvaloniaFact]
    public async Task Boot_WithoutGameJson_ShowsTheErrorDialog()
    {
        // game.json is read from the application's own folder, not from the served data, yet its
        // absence gives the same generic error title.
        string gameJson = Path.Join(AppContext.BaseDirectory, "game.json");
        File.Move(gameJson, gameJson + ".away");
        try
        {
            var window = await TestSetup.StartLauncher();
            var dialog = await TestSetup.Dialog<MessageDialog>(window);
            Assert.Equal("Unexpected error", dialog.ViewModel!.Title);
        }
        finally
        {
            File.Move(gameJson + ".away", gameJson);
        }
    }

    [AvaloniaFact]
    public async Task Whitelist_KeepsOutBannedAndUnlistedPlayers()
    {
        // Player 1 is whitelisted, player 2 is whitelisted but also banned with reason 7, and
        // player 3 is on neither list.
        TestSetup.Database("DELETE FROM whitelist; DELETE FROM banlist; INSERT INTO whitelist (steamid) VALUES (1), (2); INSERT INTO banlist (steamid, reason) VALUES (2, 7);");

        // The ban check also runs where the server rejects non-grouped columns beside COUNT.
        Process.Start("mysql", new[] { "-e", "SET GLOBAL sql_mode = CONCAT(@@GLOBAL.sql_mode, ',ONLY_FULL_GROUP_BY')" })!.WaitForExit();
        try
        {
            // The ID is saved to settings.json before each launch so the new boot reads it; ID 2
            // gets the ban message even though it is whitelisted.
            Settings.Set("SteamID", 2L);
            await Settings.SaveAsync();
            var banned = await TestSetup.Dialog<MessageDialog>(await TestSetup.StartLauncher());
            Assert.Equal("You are banned from the server. Reason: 7", banned.ViewModel!.Message);
        }
        finally
        {
            // Resets the server mode even when the assertion fails, so the stricter mode doesn't
            // carry over into other tests.
            Process.Start("mysql", new[] { "-e", "SET GLOBAL sql_mode = DEFAULT" })!.WaitForExit();
        }

        Settings.Set("SteamID", 3L);
        await Settings.SaveAsync();
        // An ID that is not on a non-empty whitelist is refused with its own message.
        var unlisted = await TestSetup.Dialog<MessageDialog>(await TestSetup.StartLauncher());
        Assert.Equal("Your Steam account is not on the server's whitelist.", unlisted.ViewModel!.Message);
    }

    [AvaloniaFact]
    public async Task Whitelist_WithNoSteamId_ReadsItFromSteamFirst()
    {
        // Only the ID that GetSteamIDCommand also reads from the test home's Steam folder is
        // listed. The shell can appear only if the boot reads the ID from Steam before the
        // whitelist check.
        TestSetup.Database("DELETE FROM whitelist; DELETE FROM banlist; INSERT INTO whitelist (steamid) VALUES (76561198012345678);");
        // 0 means no saved ID, the same value RemoveSteamIDCommand writes.
        Settings.Set("SteamID", 0L);
        await Settings.SaveAsync();

        var viewModel = (MainWindowViewModel)(await TestSetup.StartLauncher()).DataContext!;
        await TestSetup.Until(() => viewModel.Child as ShellView);
        // The ID read from Steam is also stored back into the settings.
        Assert.Equal(76561198012345678, Settings.Get<long>("SteamID"));
    }

    [AvaloniaFact]
    public async Task Maintenance_ShowsItsMessage_OrTakesOnlyTheRightPassword()
    {
        // Empties the whitelist so maintenance is the only thing that can stop the boot.
        TestSetup.Database("DELETE FROM whitelist;");
        string maintenance = Path.Join(TestSetup.Data, "boot", "maintenance.json");
        // The served file's text is kept so the finally block can put it back for later tests.
        string disabled = File.ReadAllText(maintenance);
        try
        {
            // Enabled with no password, the boot stops at a plain message.
            File.WriteAllText(maintenance, "{ \"Enabled\": true }");
            var message = await TestSetup.Dialog<MessageDialog>(await TestSetup.StartLauncher());
            Assert.Equal("The server is under maintenance. Come back later.", message.ViewModel!.Message);

            // With a password, the boot shows the password dialog instead.
            File.WriteAllText(maintenance, "{ \"Enabled\": true, \"Password\": \"letmein\" }");
            var window = await TestSetup.StartLauncher();
            var dialog = await TestSetup.Dialog<MaintenanceDialog>(window);
            dialog.FindControl<TextBox>("PasswordBox")!.Text = "wrong";
            // With the command cleared, the raised click reaches only the button's Click handlers.
            dialog.FindControl<Button>("OkButton")!.Command = null;
            dialog.FindControl<Button>("OkButton")!.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            Assert.True(dialog.IsVisible);
            // A wrong password keeps the dialog open and shows the error text.
            Assert.True(dialog.FindControl<TextBlock>("WrongPasswordText")!.IsVisible);

            dialog.FindControl<TextBox>("PasswordBox")!.Text = "letmein";
            // The command is still null, so the right password goes through the same click path,
            // and the boot goes on to the shell.
            dialog.FindControl<Button>("OkButton")!.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            await TestSetup.Until(() => ((MainWindowViewModel)window.DataContext!).Child as ShellView);
        }
        finally
        {
            File.WriteAllText(maintenance, disabled);
        }
    }

    [Fact]
    public async Task SelfUpdater_IsUpdatedUnlessVersionJsonNamesANewerVersion()
    {
        string versionJson = Path.Join(TestSetup.Data, "version.json");
        string current = File.ReadAllText(versionJson);
        try
        {
            // The launcher and version.json both name 7.0.0, which counts as up to date; raising
            // the file to 7.0.1 makes IsUpdated false.
            Assert.True(await new SelfUpdater($"{TestSetup.Url}/version.json").IsUpdated());
            File.WriteAllText(versionJson, current.Replace("7.0.0", "7.0.1"));
            Assert.False(await new SelfUpdater($"{TestSetup.Url}/version.json").IsUpdated());
        }
        finally
        {
            File.WriteAllText(versionJson, current);
        }
    }
}
