using System.Reactive;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using ReactiveUI;
using Avalonia.ReactiveUI;
using BeldeBex.UI.ViewModels;

namespace BeldeBex.UI.Dialogs
{
    /// <summary>
    /// Shows a title and a message; OK closes it.
    /// </summary>
    public class MessageDialog : ReactiveWindow<MessageDialogViewModel>
    {
        public MessageDialog()
        {
            InitializeComponent();
            this.FindControl<Button>("OkButton")!.Click += (sender, e) => Close();
        }
        /// <summary>
        /// A ShowDialog handler for the pages: shows the dialog modally over the main window and
        /// completes the interaction once the user closes it.
        /// </summary>
        public static async Task ShowOverMainWindowAsync(IInteractionContext<MessageDialogViewModel, Unit> interaction)
        {
            await new MessageDialog { DataContext = interaction.Input }
                .ShowDialog(((IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!).MainWindow!);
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
