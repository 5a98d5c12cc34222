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
    public class SplashScreenView : ReactiveUserControl<SplashScreenViewModel>
    {
        public SplashScreenView()
        {
            // Creates its own view model. Its boot starts at once and can raise a dialog before
            // this view is activated, so the handler is registered right away.
            var viewModel = new SplashScreenViewModel();
            viewModel.ShowDialog.RegisterHandler(DoShowDialogAsync);
            DataContext = viewModel;
            InitializeComponent();
        }
        private async Task DoShowDialogAsync(IInteractionContext<MessageDialogViewModel, Unit> interaction)
        {
            var dialog = new MessageDialog();
            dialog.DataContext = interaction.Input;

            // Awaits the modal dialog on the main window before completing the interaction.
            await dialog.ShowDialog(((IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!).MainWindow);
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
