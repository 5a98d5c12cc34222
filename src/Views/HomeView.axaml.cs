/*
 * View for HomeViewModel: while it is activated, it answers the view model's ShowDialog
 * interaction with a modal message dialog over the main window. The handler is disposed on
 * deactivation.
 */
using Avalonia.Markup.Xaml;
using Avalonia.ReactiveUI;
using ReactiveUI;
using BeldeBex.ViewModels;
using BeldeBex.UI.Dialogs;

namespace BeldeBex.Views
{
    public class HomeView : ReactiveUserControl<HomeViewModel>
    {
        public HomeView()
        {
            this.WhenActivated(disposables =>
            {
                disposables(ViewModel!.ShowDialog.RegisterHandler(MessageDialog.ShowOverMainWindowAsync));
            });
            InitializeComponent();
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
