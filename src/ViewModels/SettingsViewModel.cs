/*
 * Backs the routed settings page. Each localized label is looked up once, when the object is
 * built, and exposed as a bindable string. Three stored values are loaded from Settings and
 * mirrored in properties: the game folder, the modpack folder and a numeric id. Each command
 * changes a property, writes the same key back with Settings.Set and then awaits
 * Settings.SaveAsync, so the view and the stored settings stay in step. Failures are reported
 * through the ShowDialog interaction, which needs a registered handler for Handle to complete.
 */
using System;
using System.IO;
using System.Reactive;
using System.Reactive.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using ReactiveUI;
using Splat;
using Path = System.IO.Path;
using BeldeBex.Models;
using BeldeBex.UI.Converters;
using BeldeBex.UI.ViewModels;

namespace BeldeBex.ViewModels
{
    public class SettingsViewModel : ViewModelBase, IRoutableViewModel, IEnableLogger
    {
        #region UI Bindings

        /// <summary>
        /// Route segment ReactiveUI uses to identify this page in the navigation stack.
        /// </summary>
        public string UrlPathSegment { get; } = "settings";
        /// <summary>
        /// Stays null when the parameterless constructor is used on its own; only the IScreen
        /// overload assigns it.
        /// </summary>
        public IScreen HostScreen { get; }

        /// <summary>
        /// Labels are resolved once at construction, so a later language change only shows if these
        /// setters are called again.
        /// </summary>
        private string _gamePathText = LocalizationConverter.Convert("settings.gamePath");
        public string GamePathText { get => _gamePathText; set => this.RaiseAndSetIfChanged(ref _gamePathText, value); }
        
        private string _gamePathDescription = LocalizationConverter.Convert("settings.gamePathDescription");
        public string GamePathDescription { get => _gamePathDescription; set => this.RaiseAndSetIfChanged(ref _gamePathDescription, value); }

        private string _gamePathGet = LocalizationConverter.Convert("settings.gamePathGet");
        public string GamePathGet { get => _gamePathGet; set => this.RaiseAndSetIfChanged(ref _gamePathGet, value); }

        private string _modpackPathText = LocalizationConverter.Convert("settings.modpackPath");
        public string ModpackPathText { get => _modpackPathText; set => this.RaiseAndSetIfChanged(ref _modpackPathText, value); }

        private string _gameSettingsText = LocalizationConverter.Convert("settings.gameSettings");
        public string GameSettingsText { get => _gameSettingsText; set => this.RaiseAndSetIfChanged(ref _gameSettingsText, value); }

        private string _steamidText = LocalizationConverter.Convert("settings.steamid");
        public string SteamidText { get => _steamidText; set => this.RaiseAndSetIfChanged(ref _steamidText, value); }

        private string _steamidDescription = LocalizationConverter.Convert("settings.steamidDescription");
        public string SteamidDescription { get => _steamidDescription; set => this.RaiseAndSetIfChanged(ref _steamidDescription, value); }

        private string _steamidGet = LocalizationConverter.Convert("settings.steamidGet");
        public string SteamidGet { get => _steamidGet; set => this.RaiseAndSetIfChanged(ref _steamidGet, value); }

        private string _taskForceRadioText = LocalizationConverter.Convert("settings.taskForceRadio");
        public string TaskForceRadioText { get => _taskForceRadioText; set => this.RaiseAndSetIfChanged(ref _taskForceRadioText, value); }

        private string _taskForceRadioDescription = LocalizationConverter.Convert("settings.taskForceRadioDescription");
        public string TaskForceRadioDescription { get => _taskForceRadioDescription; set => this.RaiseAndSetIfChanged(ref _taskForceRadioDescription, value); }

        private string _taskForceRadioInstall = LocalizationConverter.Convert("settings.taskForceRadioInstall");
        public string TaskForceRadioInstall { get => _taskForceRadioInstall; set => this.RaiseAndSetIfChanged(ref _taskForceRadioInstall, value); }

        private string _modpackPathDescription = LocalizationConverter.Convert("settings.modpackPathDescription");
        public string ModpackPathDescription { get => _modpackPathDescription; set => this.RaiseAndSetIfChanged(ref _modpackPathDescription, value); }

        private string _modpackPathGet = LocalizationConverter.Convert("settings.modpackPathGet");
        public string ModpackPathGet { get => _modpackPathGet; set => this.RaiseAndSetIfChanged(ref _modpackPathGet, value); }
        
        public string AboutApplication 
        {
            // Rebuilt on every read from the executing assembly's name: a notice line, then the
            // version and the upper-cased processor architecture.
            get
            {
                AssemblyName assemblyName = Assembly.GetExecutingAssembly().GetName();
                return $"Author: Alex Martin (Nova), this application is protected by the French Copyright © law {Environment.NewLine}{assemblyName.Version} | {assemblyName.ProcessorArchitecture.ToString().ToUpper()} | RELEASE";
            }
        }

        #endregion

        #region Models Bindings

        /// <summary>
        /// Null means no folder is chosen; the remove command writes null back to the "GamePath"
        /// key.
        /// </summary>
        private string? _gamePath;
        public string? GamePath { get => _gamePath; set => this.RaiseAndSetIfChanged(ref _gamePath, value); }

        private string? _modpackPath;
        public string? ModpackPath { get => _modpackPath; set => this.RaiseAndSetIfChanged(ref _modpackPath, value); }

        /// <summary>
        /// Zero stands for "no id", which is what RemoveSteamIDCommand stores.
        /// </summary>
        private long _steamID;
        public long SteamID { get => _steamID; set => this.RaiseAndSetIfChanged(ref _steamID, value); }

        #endregion

        #region Interactions

        /// <summary>
        /// The view answers with Unit once the message has been shown, so each awaiting command
        /// resumes only after that.
        /// </summary>
        public Interaction<MessageDialogViewModel, Unit> ShowDialog { get; }

        #endregion

        #region Reactive Commands

        public ReactiveCommand<Unit, Unit> GetGamePathCommand { get; }
        public ReactiveCommand<Unit, Unit> RemoveGamePathCommand { get; }
        public ReactiveCommand<Unit, Unit> GetModpackPathCommand { get; }
        public ReactiveCommand<Unit, Unit> RemoveModpackPathCommand { get; }
        public ReactiveCommand<Unit, Unit> GetSteamIDCommand { get; }
        public ReactiveCommand<Unit, Unit> RemoveSteamIDCommand { get; }
        public ReactiveCommand<Unit, Unit> InstallTaskForceRadioCommand { get; }

        #endregion

        public SettingsViewModel()
        {
            // Keys here must match the keys the commands write, or stored choices will not reload
            // on the next visit.
            GamePath = Settings.Get<string>("GamePath");
            ModpackPath = Settings.Get<string>("ModpackPath");
            SteamID = Settings.Get<long>("SteamID");

            ShowDialog = new Interaction<MessageDialogViewModel, Unit>();

            GetGamePathCommand = ReactiveCommand.CreateFromTask(_GetGamePath);

            RemoveGamePathCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                // When the modpack folder is set to follow the game folder and both are currently
                // equal, both are cleared. For example, if both are the same folder, both become
                // null; a modpack folder set elsewhere is kept.
                if (Game.Get<bool>("ModpackPathSameAsGamePath") && GamePath == ModpackPath)
                {
                    ModpackPath = null;
                    // Only Set here, without saving; the single SaveAsync below writes both keys
                    // together.
                    Settings.Set("ModpackPath", ModpackPath);
                }

                GamePath = null;
                Settings.Set("GamePath", GamePath);
                await Settings.SaveAsync();
            });
            
            GetModpackPathCommand = ReactiveCommand.CreateFromTask(_GetModpackPath);
            
            RemoveModpackPathCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                ModpackPath = null;
                Settings.Set("ModpackPath", ModpackPath);
                await Settings.SaveAsync();
            });

            GetSteamIDCommand = ReactiveCommand.CreateFromTask(_GetSteamID);

            RemoveSteamIDCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                SteamID = 0;
                Settings.Set("SteamID", SteamID);
                await Settings.SaveAsync();
            });
            
            InstallTaskForceRadioCommand = ReactiveCommand.CreateFromTask(_InstallTaskForceRadio);
        }

        /// <summary>
        /// Navigation overload: the parameterless constructor runs first to load settings and build
        /// the commands, then the hosting screen is recorded.
        /// </summary>
        public SettingsViewModel(IScreen screen)
            : this()
        {
            HostScreen = screen;
        }

        private async Task _GetGamePath()
        {
            OpenFolderDialog dialogFolderPath = new OpenFolderDialog();
            dialogFolderPath.Title = LocalizationConverter.Convert("settings.selectGameFolder");
            // The cast requires a classic desktop lifetime; the dialog yields null when the user
            // cancels.
            string? result = await dialogFolderPath.ShowAsync(((IClassicDesktopStyleApplicationLifetime)Application.Current.ApplicationLifetime).MainWindow);
            // A cancelled dialog leaves both the properties and the stored settings unchanged.
            if (result is null) return;
            
            // The linkage check compares against the old GamePath, so it has to run before
            // GamePath is reassigned below; a modpack path equal to the old game path moves to the
            // new folder.
            if (Game.Get<bool>("ModpackPathSameAsGamePath") && GamePath == ModpackPath)
            {
                ModpackPath = result;
                Settings.Set("ModpackPath", ModpackPath);
            }
            
            GamePath = result;
            Settings.Set("GamePath", GamePath);
            await Settings.SaveAsync();
        }

        private async Task _GetModpackPath()
        {
            OpenFolderDialog dialogFolderPath = new OpenFolderDialog();
            dialogFolderPath.Title = LocalizationConverter.Convert("settings.selectModpackFolder");
            string? result = await dialogFolderPath.ShowAsync(((IClassicDesktopStyleApplicationLifetime)Application.Current.ApplicationLifetime).MainWindow);
            if (result is null) return;
            
            ModpackPath = result;
            Settings.Set("ModpackPath", ModpackPath);
            await Settings.SaveAsync();
        }

        private async Task _GetSteamID()
        {
            // The call's result is only a success flag; on success the id is read back from the
            // stored SteamID setting rather than from the call.
            if (!await Steam.GetSteamId())
            {
                MessageDialogViewModel message = new()
                {
                    Title = LocalizationConverter.Convert("settings.steam"),
                    Message = LocalizationConverter.Convert("settings.steamMessage")
                };
                await ShowDialog.Handle(message);
            }
            else
            {
                SteamID = Settings.Get<long>("SteamID");
            }
        }
        
        private async Task _InstallTaskForceRadio()
        {
            // The plugin file is expected under the data folder's boot directory; if it is absent,
            // the user gets a message instead of a launch.
            if (!File.Exists(Path.Join(Settings.DataFolderPath, "boot", "task_force_radio.ts3_plugin")))
            {
                MessageDialogViewModel message = new()
                {
                    Title = LocalizationConverter.Convert("settings.taskForceRadio"),
                    Message = LocalizationConverter.Convert("settings.taskForceRadioError")
                };
                await ShowDialog.Handle(message);
            }
            else
            {
                // With UseShellExecute the file is opened by whatever the operating system
                // associates with its extension, instead of being run as an executable.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = Path.Join(Settings.DataFolderPath, "boot", "task_force_radio.ts3_plugin"),
                    UseShellExecute = true
                });
            }
        }
    }
}
