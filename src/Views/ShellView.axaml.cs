/*
 * Hosts the ShellViewModel and shows its ShowDialog requests as modal MessageDialogs over the main
 * window.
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
    public class ShellView : ReactiveUserControl<ShellViewModel>
    {
        public ShellView()
        {
            // The view creates its own view model rather than being given one.
            DataContext = new ShellViewModel();
            this.WhenActivated(disposables =>
            {
                // The handler is registered on activation and removed on deactivation, so requests
                // raised while the view is inactive are not handled here.
                disposables(ViewModel!.ShowDialog.RegisterHandler(DoShowDialogAsync));
            });
            InitializeComponent();
        }
        private async Task DoShowDialogAsync(IInteractionContext<MessageDialogViewModel, Unit> interaction)
        {
            MessageDialog dialog = new MessageDialog();
            dialog.DataContext = interaction.Input;

            await dialog.ShowDialog(((IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!).MainWindow);
            // Output is set only after the dialog closes, so the view model's awaited Handle
            // resumes at that point.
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
