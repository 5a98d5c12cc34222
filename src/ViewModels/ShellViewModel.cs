/*
 * Root screen that owns the navigation stack. It starts on the home page and offers three commands
 * that push a fresh home, settings or updater page. Each command skips the push when that page
 * type is already current, so repeated clicks do not stack duplicates.
 */
using System.Reactive;
using ReactiveUI;
using BeldeBex.UI.ViewModels;

namespace BeldeBex.ViewModels
{
    public class ShellViewModel : ViewModelBase, IScreen
    {
        public RoutingState Router { get; } = new();
        
        public ReactiveCommand<Unit, Unit> NavigateToHome { get; }
        public ReactiveCommand<Unit, Unit> NavigateToSettings { get; }
        public ReactiveCommand<Unit, Unit> NavigateToUpdater { get; }

        public Interaction<MessageDialogViewModel, Unit> ShowDialog { get; }

        public ShellViewModel()
        {
            ShowDialog = new Interaction<MessageDialogViewModel, Unit>();

            // Navigating here means the router already holds a page before any command can run.
            Router.Navigate.Execute(new HomeViewModel(this));
            
            NavigateToHome = ReactiveCommand.Create(_NavigateToHome);
            NavigateToSettings = ReactiveCommand.Create(_NavigateToSettings);
            NavigateToUpdater = ReactiveCommand.Create(_NavigateToUpdater);
        }

        private void _NavigateToHome()
        {
            // Only the top of the stack is checked; a home page further back still allows a new
            // one to be pushed.
            if (Router.GetCurrentViewModel() is HomeViewModel)
                return;

            Router.Navigate.Execute(new HomeViewModel(this));
        }

        private void _NavigateToSettings()
        {
            if (Router.GetCurrentViewModel() is SettingsViewModel)
                return;
            
            Router.Navigate.Execute(new SettingsViewModel(this));
        }
        
        private void _NavigateToUpdater()
        {
            if (Router.GetCurrentViewModel() is UpdaterViewModel)
                return;
            
            Router.Navigate.Execute(new UpdaterViewModel(this));
        }
    }
}
