/*
 * Drives the application's startup splash screen by running a fixed sequence of steps, each
 * updating the bound Message and Progress properties. The steps are: load settings and game data,
 * refresh the boot files from a randomly chosen mirror, check for a self-update, check a MySQL
 * whitelist and banlist, and check a maintenance file. Each step relies on the one before it,
 * since the boot refresh reloads Access, which later steps read. Fatal problems are shown through
 * the ShowDialog interaction or a modal dialog before the process exits. If every step finishes,
 * the main window's content is replaced with the shell view.
 */
using System;
using System.IO;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using MySqlConnector;
using ReactiveUI;
using BeldeBex.Models;
using BeldeBex.UI.Converters;
using BeldeBex.UI.Dialogs;
using BeldeBex.UI.ViewModels;
using BeldeBex.Views;

namespace BeldeBex.ViewModels;

public class SplashScreenViewModel : ViewModelBase
{
    /// <summary>
    /// Loaded from the boot folder; stays null if the file cannot be read.
    /// </summary>
    private Bitmap _icon;
    public Bitmap Icon
    {
        get => _icon;
        set => this.RaiseAndSetIfChanged(ref _icon, value);
    }

    private string _message;
    public string Message
    {
        get => _message;
        set => this.RaiseAndSetIfChanged(ref _message, value);
    }

    /// <summary>
    /// Shown on a 0–100 scale, set to 10, 66, 75, 90 and 100 as steps finish, and reset to 0 while
    /// a self-update downloads.
    /// </summary>
    private double _progress;
    public double Progress
    {
        get => _progress;
        set => this.RaiseAndSetIfChanged(ref _progress, value);
    }
    
    /// <summary>
    /// The handler runs on the main thread scheduler, so dialogs raised from thread-pool code (the
    /// Task.Run body or the updater's Error callback) still reach the UI thread; awaiting Handle
    /// waits for the view's handler to finish.
    /// </summary>
    public Interaction<MessageDialogViewModel, Unit> ShowDialog { get; } = new(RxApp.MainThreadScheduler);
    
    public SplashScreenViewModel()
    {
        // The icon is tried early with whatever Access already holds; any failure is ignored, and
        // _UpdateBoot tries again after the boot files are refreshed.
        try
        {
            Icon = new Bitmap(Path.Join(Settings.DataFolderPath, "boot", Access.Get<Server>("Server").IconName));
        }
        catch {}

        // Started without awaiting, so the constructor returns at once while startup continues
        // asynchronously.
        _Main();
    }

    private async Task _Main()
    {
        // The order matters: Settings must be loaded before DataFolderPath is used, and Access
        // must be reloaded by _UpdateBoot before the version URL and server database are read. Any
        // exception escaping a step shows a generic error dialog, is logged as fatal, and ends the
        // process with code 1.
        try
        {
            await _LoadFiles();
            await _UpdateBoot();
            await _VerifyUpdate();
            await _Whitelist();
            await _Maintenance();
        }
        catch (Exception e)
        {
            var dialog = new MessageDialogViewModel
            {
                Title = LocalizationConverter.Convert("splashScreen.unexpectedException"),
                Message = LocalizationConverter.Convert("splashScreen.unexpectedExceptionMessage")
            };
            await ShowDialog.Handle(dialog);

            App.Logger.Fatal($"Failed to start: {e}");
            Environment.Exit(1);
        }

        // Reached only when no step exited the process; the main window's DataContext is assumed
        // to be a MainWindowViewModel, whose Child is swapped from the splash to the shell.
        var vm = (MainWindowViewModel)((IClassicDesktopStyleApplicationLifetime)Avalonia.Application.Current!.ApplicationLifetime!).MainWindow!.DataContext!;
        vm.Child = new ShellView();
    }

    private async Task _LoadFiles()
    {
        Message = LocalizationConverter.Convert("splashScreen.loadingSettings");

        // Loading runs on the thread pool to keep the splash responsive. A Settings.Load failure
        // propagates to _Main, while a Game.Load failure is handled here with its own dialog and
        // exit code 1.
        await Task.Run(async () =>
        {
            Settings.Load();
            try
            {
                Game.Load();
            }
            catch (Exception e)
            {
                var vm = new MessageDialogViewModel
                {
                    Title = LocalizationConverter.Convert("splashScreen.unexpectedException"),
                    Message = LocalizationConverter.Convert("splashScreen.unexpectedExceptionMessage")
                };
                await ShowDialog.Handle(vm);
                
                App.Logger.Error($"Failed to load game settings: {e}");
                Environment.Exit(1);
            }
        });

        Progress = 10;
    }
    
    private void Client_ProgressChanged(long? totalFileSize, long totalBytesDownloaded, int bytesRead, double? progressPercentage, long downloadSpeed)
    {
        // A null percentage makes the product null, so the coalesce yields 0; for example, 0.42
        // becomes 42.
        Progress = progressPercentage * 100 ?? 0;
    }
    
    private async Task _UpdateBoot()
    {
        Message = LocalizationConverter.Convert("splashScreen.updatingFiles");
        
        // Next has an exclusive upper bound, so with three URLs the index is 0, 1 or 2.
        var i = new Random().Next(0, Access.Get<string[]>("BootUrls").Length);

        var updater = new Updater(Path.Join(Settings.DataFolderPath, "boot"), Access.Get<string[]>("BootUrls")[i]);
        // Every error reported by the updater ends the process with code 1. A timeout is
        // recognised as a TaskCanceledException wrapping a TimeoutException and gets its own
        // message.
        updater.Error += async (sender, ex) =>
        {
            if (ex is TaskCanceledException { InnerException: TimeoutException })
            {
                var vm = new MessageDialogViewModel
                {
                    Title = LocalizationConverter.Convert("splashScreen.timeout"),
                    Message = LocalizationConverter.Convert("splashScreen.timeoutMessage")
                };
                await ShowDialog.Handle(vm);
                
                App.Logger.Fatal("Timeout when trying to update the boot files.");
                Environment.Exit(1);
            }
            else
            {
                var vm = new MessageDialogViewModel
                {
                    Title = LocalizationConverter.Convert("splashScreen.unexpectedException"),
                    Message = LocalizationConverter.Convert("splashScreen.unexpectedExceptionMessage")
                };
                await ShowDialog.Handle(vm);
                
                App.Logger.Fatal($"Failed to update boot files: {ex}");
                Environment.Exit(1);
            }
        };
        // When StartAsync returns false, startup awaits a task that never completes and does not
        // move on to the later steps.
        if (!await updater.StartAsync())
        {
            await Task.Run(() =>
            {
                while (true) ;
            });
        }
        // The access data is downloaded and reloaded only after the boot files are in place, so
        // later reads of Server, VersionUrl and BootUrls see the refreshed values.
        await SynchronizeFile.DownloadAccess();
        Access.Load();
        try
        {
            Icon = new Bitmap(Path.Join(Settings.DataFolderPath, "boot", Access.Get<Server>("Server").IconName));
        }
        catch {}
        Progress = 66.0;
    }

    private async Task _VerifyUpdate()
    {
        Message = LocalizationConverter.Convert("splashScreen.checkingUpdates");
        
        var su = new SelfUpdater(Access.Get<string>("VersionUrl"));
        // A failed update check or download is only logged, and startup continues to the whitelist
        // step.
        try
        {
            if (!await su.IsUpdated())
            {
                Progress = 0;
                Message = LocalizationConverter.Convert("splashScreen.updatingBeldeBex");
                
                // The download reuses the updater's HTTP client, and its progress events drive the
                // splash bar through Client_ProgressChanged.
                var client = new HttpClientDownloadWithProgress(Updater.UpdaterClient);
                client.ProgressChanged += Client_ProgressChanged;
                await su.Update(client);
            }
        }
        catch (Exception e)
        {
            App.Logger.Error($"Failed to check the BeldeBex update: {e}");
        }

        Progress = 75;
    }

    private async Task _Whitelist()
    {
        Message = LocalizationConverter.Convert("splashScreen.checkingWhitelist");
        
        var database = Access.Get<Server>("Server").Database;
        // The whole check is skipped when the host, username or database name is blank; Port and
        // Password are not checked.
        if (!string.IsNullOrWhiteSpace(database.Host) && !string.IsNullOrWhiteSpace(database.Username) && !string.IsNullOrWhiteSpace(database.DatabaseName))
        {
            try
            {
                await using var connection = new MySqlConnection($"Server={database.Host};Port={database.Port};UserID={database.Username};Password={database.Password};Database={database.DatabaseName};ConnectionReset=true");
                await connection.OpenAsync();
                await using (var command = new MySqlCommand("SELECT COUNT(id) AS count FROM whitelist;", connection))
                {
                    await using var reader = await command.ExecuteReaderAsync();
                    while (await reader.ReadAsync())
                    {
                        // An empty whitelist table disables the check. The return leaves the
                        // method before Progress is set to 90, so the bar stays at 75 until the
                        // maintenance step sets 100.
                        if (reader.GetInt32("count") == 0)
                        {
                            return;
                        }
                    }
                }

                var steamId = Settings.Get<long>("SteamID");
                // A SteamID of 0 is treated as unknown. The ID is looked up from Steam and read
                // back from Settings; if the lookup fails, a dialog is shown and the process exits
                // with code 0.
                if (steamId == 0)
                {
                    if (!await Steam.GetSteamId())
                    {
                        var vm = new MessageDialogViewModel
                        {
                            Title = LocalizationConverter.Convert("settings.steam"),
                            Message = LocalizationConverter.Convert("settings.steamMessage")
                        };
                        await ShowDialog.Handle(vm);

                        Environment.Exit(0);
                    }

                    steamId = Settings.Get<long>("SteamID");
                }
        
                await using (var command = new MySqlCommand("SELECT COUNT(id) AS count, MAX(reason) AS reason FROM banlist WHERE steamid = @steamid;", connection))
                {
                    command.Parameters.AddWithValue("@steamid", steamId);
        
                    await using var reader = await command.ExecuteReaderAsync();
                    while (await reader.ReadAsync())
                    {
                        // Any banlist row for this SteamID ends startup, with the ban reason
                        // appended to the localized message.
                        if (reader.GetInt32("count") > 0)
                        {
                            var vm = new MessageDialogViewModel
                            {
                                Title = LocalizationConverter.Convert("splashScreen.whitelist"),
                                Message = $"{LocalizationConverter.Convert("splashScreen.banned")}{reader.GetInt32("reason")}"
                            };
                            await ShowDialog.Handle(vm);
                            
                            Environment.Exit(0);
                        }
                    }
                }
        
                await using (var command = new MySqlCommand("SELECT COUNT(id) AS count FROM whitelist WHERE steamid = @steamid;", connection))
                {
                    command.Parameters.AddWithValue("@steamid", steamId);
        
                    await using var reader = await command.ExecuteReaderAsync();
                    while (await reader.ReadAsync())
                    {
                        // A player absent from a non-empty whitelist is refused and the process
                        // exits with code 0.
                        if (reader.GetInt32("count") == 0)
                        {
                            var vm = new MessageDialogViewModel
                            {
                                Title = LocalizationConverter.Convert("splashScreen.whitelist"),
                                Message = LocalizationConverter.Convert("splashScreen.unwhitelist")
                            };
                            await ShowDialog.Handle(vm);
                            
                            Environment.Exit(0);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                App.Logger.Fatal($"Failed to check whitelist: {e}");
            }
        }

        Progress = 90;
    }

    private async Task _Maintenance()
    {
        Message = LocalizationConverter.Convert("splashScreen.checkingMaintenance");
        
        var maintenancePath = Path.Join(Settings.DataFolderPath, "boot", "maintenance.json");
        // With no maintenance file present, maintenance is not checked at all.
        if (File.Exists(maintenancePath))
        {
            await Task.Run(() => { Models.Maintenance.Load(); });

            // When maintenance is enabled with a non-blank password, a modal password dialog is
            // awaited and startup then continues. When it is enabled without a password, a message
            // is shown and the process exits. When it is disabled, nothing happens.
            if (Models.Maintenance.Get<bool>("Enabled") && !string.IsNullOrWhiteSpace(Models.Maintenance.Get<string>("Password")))
            {
                await new MaintenanceDialog
                {
                    ViewModel = new MessageDialogViewModel
                    {
                        Title = LocalizationConverter.Convert("splashScreen.maintenance"),
                        Message = LocalizationConverter.Convert("splashScreen.maintenancePassword")
                    }
                }.ShowDialog(((IClassicDesktopStyleApplicationLifetime)Avalonia.Application.Current!.ApplicationLifetime!).MainWindow!);
            }
            else if (Models.Maintenance.Get<bool>("Enabled"))
            {
                await new MessageDialog()
                {
                    ViewModel = new MessageDialogViewModel
                    {
                        Title = LocalizationConverter.Convert("splashScreen.maintenance"),
                        Message = LocalizationConverter.Convert("splashScreen.maintenanceMessage")
                    }
                }.ShowDialog(((IClassicDesktopStyleApplicationLifetime)Avalonia.Application.Current!.ApplicationLifetime!).MainWindow!);
                Environment.Exit(0);
            }
        }

        Progress = 100;
    }
}
