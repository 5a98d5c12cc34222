using System.IO;
using Avalonia.Headless.XUnit;
using BeldeBex.Models;
using BeldeBex.ViewModels;
using BeldeBex.Views;

namespace BeldeBex.Tests;

public class BootTests
{
    [AvaloniaFact]
    public async Task Boot_SyncsTheBootFolder_ThenShowsTheShell()
    {
        var window = await TestSetup.StartLauncher();
        var viewModel = (MainWindowViewModel)window.DataContext!;
        Assert.Equal("BeldeBex Launcher", window.Title);
        Assert.IsType<SplashScreenView>(viewModel.Child);

        await TestSetup.Until(() => viewModel.Child as ShellView);

        string boot = Path.Join(Settings.DataFolderPath, "boot");
        Assert.Equal(File.ReadAllBytes(Path.Join(TestSetup.Data, "boot", "icon.png")), File.ReadAllBytes(Path.Join(boot, "icon.png")));
        Assert.True(File.Exists(Path.Join(Settings.DataFolderPath, "access.json")));
        Assert.NotNull(window.Icon);
    }
}
