/*
 * Progress page for the modpack update held in App.Updater. The constructor subscribes to the
 * progress of an updater that already exists, while _Start creates a new one and starts it when
 * the page first activates. Both paths marshal progress onto the UI thread into bindable
 * properties. Failures of a run started here go through the ShowDialog interaction, which the view
 * answers with a message dialog, and Stop asks whichever updater App.Updater currently holds to
 * stop.
 */
using System;
using System.Reactive;
using System.Threading.Tasks;
using Avalonia.Threading;
using ReactiveUI;
using BeldeBex.Models;
using BeldeBex.UI.Converters;
using BeldeBex.UI.ViewModels;

namespace BeldeBex.ViewModels
{
    /// <summary>
    /// The modpack update page. Opened from Play it starts App.Updater; opened from the menu it
    /// shows the progress of the one that runs, if any.
    /// </summary>
    public class UpdaterViewModel : ViewModelBase, IRoutableViewModel, IActivatableViewModel
    {
        #region UI Bindings

        public string UrlPathSegment { get; } = "updater";
        public IScreen HostScreen { get; }

        public string TitleText { get; } = LocalizationConverter.Convert("updater.title");
        public string TotalText { get; } = LocalizationConverter.Convert("updater.total");
        public string StopText { get; } = LocalizationConverter.Convert("updater.stop");

        private string? _fileName;
        public string? FileName { get => _fileName; set => this.RaiseAndSetIfChanged(ref _fileName, value); }

        private double _fileProgress;
        public double FileProgress { get => _fileProgress; set => this.RaiseAndSetIfChanged(ref _fileProgress, value); }

        private double _totalProgress;
        public double TotalProgress { get => _totalProgress; set => this.RaiseAndSetIfChanged(ref _totalProgress, value); }

        private string? _speed;
        public string? Speed { get => _speed; set => this.RaiseAndSetIfChanged(ref _speed, value); }

        #endregion

        public ViewModelActivator Activator { get; } = new();
        public Interaction<MessageDialogViewModel, Unit> ShowDialog { get; } = new();
        public ReactiveCommand<Unit, Unit> Stop { get; }

        public UpdaterViewModel(IScreen screen)
        {
            HostScreen = screen;
            // Only ObjectDisposedException is caught. Any other exception from Stop still goes to
            // the command's ThrownExceptions.
            Stop = ReactiveCommand.Create(() =>
            {
                try
                {
                    App.Updater?.Stop();
                }
                catch (ObjectDisposedException)
                {
                    // That update has already ended.
                }
            });

            // Opened from the menu, this instance hooks only progress, not Error, so it shows no
            // dialog for that run's failures.
            if (App.Updater != null)
            {
                App.Updater.ProgressChanged += _Updater_ProgressChanged;
            }
        }

        /// <summary>
        /// Creates App.Updater for the modpack, so the caller can hook Finished, and sets it going
        /// without awaiting its end once this page is shown, where its errors have a dialog.
        /// </summary>
        public Task _Start()
        {
            Updater updater = App.Updater = new Updater(Settings.Get<string>("ModpackPath")!, Access.Get<string>("ModpackUrl")!);
            updater.ProgressChanged += _Updater_ProgressChanged;
            updater.Error += _Updater_Error;
            // Take(1) starts the run on the first activation only, so showing the page again does
            // not start a second one. The StartAsync task is not awaited here.
            Activator.Activated.Take(1).Subscribe(_ => updater.StartAsync());

            // The returned task is already complete, while the update keeps running after it.
            return Task.CompletedTask;
        }

        private void _Updater_ProgressChanged(object? sender, UpdaterProgressEventArgs e)
        {
            // Raised on the progress timer's thread.
            Dispatcher.UIThread.Post(() =>
            {
                FileName = e.FileDownloadedName;
                // Fractions become percentages, so a FileDownloadedProgress of 0.25 shows 25.
                FileProgress = e.FileDownloadedProgress * 100;
                TotalProgress = e.TotalProgress * 100;
                // Bytes per second are divided by 1024 and labelled with the localized unit, so
                // 512000 shows as 500.
                Speed = $"{e.DownloadSpeed / 1024} {LocalizationConverter.Convert("updater.speed")}";
            });
        }

        /// <summary>
        /// Handle needs a registered handler, and ReactiveUI throws UnhandledInteractionException
        /// when none is registered. Because this method is async void, such an exception is not
        /// returned to the updater that raised the event.
        /// </summary>
        private async void _Updater_Error(object? sender, Exception ex)
        {
            // HttpClient reports its own timeout as a TaskCanceledException wrapping a
            // TimeoutException, which is distinct from a cancellation. That case selects the
            // timeout texts.
            bool timeout = ex is TaskCanceledException { InnerException: TimeoutException };
            App.Logger.Error($"Failed to update the modpack: {ex}");

            await ShowDialog.Handle(new MessageDialogViewModel
            {
                Title = LocalizationConverter.Convert(timeout ? "updater.timeout" : "updater.error"),
                Message = LocalizationConverter.Convert(timeout ? "updater.timeoutMessage" : "updater.errorMessage")
            });
        }
    }
}
