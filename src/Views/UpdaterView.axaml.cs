/*
 * Shows UpdaterViewModel's ShowDialog requests as modal dialogs, and once each one closes, sends
 * the shell router to a new settings page.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.ReactiveUI;
using Avalonia.Markup.Xaml;
using System.Reactive;
using System.Threading.Tasks;
using ReactiveUI;
using BeldeBex.ViewModels;
using BeldeBex.UI.Dialogs;
using BeldeBex.UI.ViewModels;

namespace BeldeBex.Views
{
    public class UpdaterView : ReactiveUserControl<UpdaterViewModel>
    {
        public UpdaterView()
        {
            // No view model is set in this view, so ViewModel has to be assigned before
            // activation, or the ! access throws.
            this.WhenActivated(disposables =>
            {
                disposables(ViewModel!.ShowDialog.RegisterHandler(DoShowDialogAsync));
            });
            InitializeComponent();
        }
        private async Task DoShowDialogAsync(IInteractionContext<MessageDialogViewModel, Unit> interaction)
        {
            var dialog = new MessageDialog();
            dialog.DataContext = interaction.Input;

            var mainWindow = ((IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!).MainWindow;
            await dialog.ShowDialog(mainWindow);

            // Navigate back to settings.
            var shellViewModel = ((mainWindow.DataContext as MainWindowViewModel)!.Child!.DataContext as ShellViewModel)!;
            // Navigation is requested before SetOutput, so the updater's awaited Handle resumes
            // only after the settings page has been requested.
            shellViewModel.Router.Navigate.Execute(new SettingsViewModel(shellViewModel));

            interaction.SetOutput(Unit.Default);
        }
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
            {
                AvaloniaXamlLoader.Load(this);
            }
        }
    }
}
