/*
 * Supplies the main window's icon, title and hosted content. The icon is loaded from the data
 * folder's boot directory, and the title is built from the "Server" access entry. The hosted
 * content starts as the splash screen.
 */
using System.IO;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using ReactiveUI;

namespace BeldeBex.ViewModels
{
    public class MainWindowViewModel : ViewModelBase
    {
        private Bitmap? _icon;
        public Bitmap? Icon
        {
            get => _icon;
            set => this.RaiseAndSetIfChanged(ref _icon, value);
        }

        private string? _windowTitle;
        public string? WindowTitle
        {
            get => _windowTitle;
            set => this.RaiseAndSetIfChanged(ref _windowTitle, value);
        }

        private UserControl? _child;
        /// <summary>
        /// Other view models read Child.DataContext as the ShellViewModel to reach the router.
        /// </summary>
        public UserControl? Child
        {
            get => _child;
            set => this.RaiseAndSetIfChanged(ref _child, value);
        }

        public MainWindowViewModel()
        {
            try
            {
                // A missing file or access entry is swallowed and leaves Icon null.
                Icon = new Bitmap(Path.Join(Models.Settings.DataFolderPath, "boot", Models.Access.Get<Models.Server>("Server").IconName));
            }
            catch { }

            WindowTitle = $"{Models.Access.Get<Models.Server>("Server").Name} Launcher";

            Child = new Views.SplashScreenView();
        }
    }
}
