/*
 * Backs the home page: it shows the game server's game, map, player count and ping, and it
 * launches the game after an update pass. A timer, plus one call at construction, runs a Steam A2S
 * query on a pool thread, and that query writes the bound server properties. The StartGame command
 * checks the configured paths and raises the ShowDialog interaction on the first failure.
 * Otherwise it sends the shell router to the updater and awaits it. When App.Updater raises
 * Finished, the page is replaced by a new instance and the game is started.
 */
using Avalonia;
using Avalonia.ReactiveUI;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using ReactiveUI;
using Splat;
using System;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Reactive;
using System.Timers;
using System.IO;
using System.Linq;
using System.Diagnostics;
using BeldeBex.Models;
using BeldeBex.UI.ViewModels;

using SteamQuery;
using SteamQuery.Enums;

namespace BeldeBex.ViewModels
{
    public class HomeViewModel : ViewModelBase, IRoutableViewModel
    {
        /// <summary>
        /// Labels are localized once, when the instance is created; the setters raise change
        /// notifications, so assigning them again is what refreshes a bound view.
        /// </summary>
        private string _playText = UI.Converters.LocalizationConverter.Convert("home.play");
        private string _serverInformationText = UI.Converters.LocalizationConverter.Convert("home.serverInformation");
        private string _gameText = UI.Converters.LocalizationConverter.Convert("home.game");
        private string _mapText = UI.Converters.LocalizationConverter.Convert("home.map");
        private string _playerText = UI.Converters.LocalizationConverter.Convert("home.player");
        private string _pingText = UI.Converters.LocalizationConverter.Convert("home.ping");
        public IScreen HostScreen { get; }
        public string PlayText
        {
            get => _playText;
            set => this.RaiseAndSetIfChanged(ref _playText, value);
        }
        public string ServerInformationText
        {
            get => _serverInformationText;
            set => this.RaiseAndSetIfChanged(ref _serverInformationText, value);
        }
        public string GameText
        {
            get => _gameText;
            set => this.RaiseAndSetIfChanged(ref _gameText, value);
        }
        public string MapText
        {
            get => _mapText;
            set => this.RaiseAndSetIfChanged(ref _mapText, value);
        }
        public string PlayerText
        {
            get => _playerText;
            set => this.RaiseAndSetIfChanged(ref _playerText, value);
        }
        public string PingText
        {
            get => _pingText;
            set => this.RaiseAndSetIfChanged(ref _pingText, value);
        }

        private Bitmap? _backgroundBitmap;
        public Bitmap? BackgroundBitmap
        {
            get => _backgroundBitmap;
            set => this.RaiseAndSetIfChanged(ref _backgroundBitmap, value);
        }

        private string? _serverGame;
        public string? ServerGame
        {
            get => _serverGame;
            set => this.RaiseAndSetIfChanged(ref _serverGame, value);
        }

        private string? _serverMap;
        public string? ServerMap
        {
            get => _serverMap;
            set => this.RaiseAndSetIfChanged(ref _serverMap, value);
        }

        private string? _serverPlayers;
        public string? ServerPlayers
        {
            get => _serverPlayers;
            set => this.RaiseAndSetIfChanged(ref _serverPlayers, value);
        }

        private string? _serverPing;
        public string? ServerPing
        {
            get => _serverPing;
            set => this.RaiseAndSetIfChanged(ref _serverPing, value);
        }
        /// <summary>
        /// Times only the GameServer construction and Initialize step of each query, and that span
        /// is what gets shown as the ping, not the A2S query itself.
        /// </summary>
        private readonly Stopwatch _pingSw = new Stopwatch();

        /// <summary>
        /// The 1000 ms given here is replaced by 10 s in the constructor before the timer is
        /// started.
        /// </summary>
        private readonly System.Timers.Timer _serverQueryTimer = new System.Timers.Timer(1000);

        // Notice
        public Interaction<MessageDialogViewModel, Unit> ShowDialog { get; }
        public ReactiveCommand<Unit, Unit> StartGame { get; }
        public string UrlPathSegment { get; } = "home";
        /// <summary>
        /// Static, so it is built once per process from the "Game" access entry, in the host:port
        /// form that GameServer is given below.
        /// </summary>
        private static readonly string _hostAndPort = $"{Models.Access.Get<AccessGame>("Game").Host}:{Models.Access.Get<AccessGame>("Game").SteamQueryPort}";
        public HomeViewModel()
        {
            // Enable periodically query
            _serverQueryTimer.Elapsed += _GetServerInformation;
            _serverQueryTimer.Interval = 10000;
            _serverQueryTimer.Start();
            // Runs one query right away so values appear without waiting for the first 10 s tick;
            // this call returns at once, because the work is handed to Task.Run.
            _GetServerInformation(null, null);

            // Load background bitmap
            try
            {
                // Any failure, such as a missing file or access entry, is swallowed and leaves
                // BackgroundBitmap null.
                BackgroundBitmap = new Bitmap(Path.Join(Settings.DataFolderPath, "boot", Models.Access.Get<Server>("Server")!.BackgroundImageName));
            }
            catch { }

            // Notice
            ShowDialog = new Interaction<MessageDialogViewModel, Unit>();

            // Start game
            StartGame = ReactiveCommand.CreateFromTask(_StartGame);
        }
        /// <summary>
        /// Only this overload sets HostScreen; the parameterless one leaves it null.
        /// </summary>
        public HomeViewModel(IScreen screen) : this()
        {
            HostScreen = screen;
        }
        private void _GetServerInformation(object? source, ElapsedEventArgs? e)
        {
            // Timer ticks and the constructor call both queue the work and return at once.
            Task.Run(async () =>
            {
                try
                {
                    _pingSw.Restart();
                    using var serverQuery = new GameServer(_hostAndPort, AddressFamily.InterNetwork);
                    serverQuery.Initialize();
                    _pingSw.Stop();
                    ServerPing = $"{_pingSw.ElapsedMilliseconds} ms";
                    // Information, Players and Rules are requested, but only Information fields
                    // are read below.
                    await serverQuery.PerformQueryAsync(SteamQueryA2SQuery.Information | SteamQueryA2SQuery.Players | SteamQueryA2SQuery.Rules);
                    ServerGame = serverQuery.Information.GameName;
                    ServerMap = serverQuery.Information.Map;
                    // Shown as online / max, e.g. 12 and 32 become "12 / 32".
                    ServerPlayers = $"{serverQuery.Information.OnlinePlayers} / {serverQuery.Information.MaxPlayers}";
                }
                catch (Exception)
                {
                    // Any failure, including an unreachable server, stops the timer, so no later
                    // ticks run for this instance and the last shown values stay.
                    _serverQueryTimer.Stop();
                }
            });
        }
        /// <summary>
        /// Runs three checks in order: the game path is set, the game folder holds the executable,
        /// and the modpack path is set. On the first failure it shows a dialog through ShowDialog
        /// and returns without updating. When all three pass, it reaches the ShellViewModel through
        /// the main window, shows the updater page and awaits its _Start.
        /// </summary>
        private async Task _StartGame()
        {
            if (string.IsNullOrWhiteSpace(Settings.Get<string>("GamePath")))
            {
                var dialog = new MessageDialogViewModel();
                dialog.Title = UI.Converters.LocalizationConverter.Convert("home.gamePathNotSet");
                dialog.Message = UI.Converters.LocalizationConverter.Convert("home.gamePathNotSetMessage");
                await ShowDialog.Handle(dialog);
                return;
            }

            // Exact file name match in the top folder only; subfolders are not searched. A path
            // that is set but missing has no such file.
            if (!Directory.Exists(Settings.Get<string>("GamePath")) || !Directory.GetFiles(Settings.Get<string>("GamePath")!).Any(x => Path.GetFileName(x) == Models.Game.Get<string>("ExeName")))
            {
                var dialog = new MessageDialogViewModel();
                dialog.Title = $"{UI.Converters.LocalizationConverter.Convert("home.noFileNamed")}{Models.Game.Get<string>("ExeName")}";
                dialog.Message = $"{UI.Converters.LocalizationConverter.Convert("home.noFileNamedMessage")}{Models.Game.Get<string>("ExeName")}.";
                await ShowDialog.Handle(dialog);
                return;
            }
            if (string.IsNullOrWhiteSpace(Settings.Get<string>("ModpackPath")))
            {
                var dialog = new MessageDialogViewModel();
                dialog.Title = UI.Converters.LocalizationConverter.Convert("home.modpackPathNotSet");
                dialog.Message = UI.Converters.LocalizationConverter.Convert("home.modpackPathNotSetMessage");
                await ShowDialog.Handle(dialog);
                return;
            }

            // Walks from the main window to MainWindowViewModel.Child and then to its DataContext;
            // a wrong type or null along this chain ends in a NullReferenceException.
            var shellViewModel = ((((IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!).MainWindow.DataContext as MainWindowViewModel)!.Child!.DataContext as ShellViewModel)!;
            var updater = new UpdaterViewModel(shellViewModel);
            shellViewModel.Router.Navigate.Execute(updater);
            await updater._Start();
            // The game is launched from the Finished handler, not here; this method returns as
            // soon as _Start completes.
            App.Updater.Finished += _Updater_Finished;
        }
        /// <summary>
        /// Runs when App.Updater raises Finished: the shell router is sent to a new home page
        /// first, and Game.Start is called after that.
        /// </summary>
        private void _Updater_Finished(object? sender, EventArgs e)
        {
            var shellViewModel = ((((IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!).MainWindow.DataContext as MainWindowViewModel)!.Child!.DataContext as ShellViewModel)!;
            // Navigates to a fresh HomeViewModel, which starts its own query timer; this one's
            // timer is released, as this page is not shown again.
            _serverQueryTimer.Dispose();
            shellViewModel.Router.Navigate.Execute(new HomeViewModel(shellViewModel));
            Game.Start();
        }
    }
}
