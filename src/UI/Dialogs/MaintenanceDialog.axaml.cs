/*
 * Password gate: OK compares the typed text with the Password value of Maintenance, shows the
 * wrong-password text on a mismatch and closes the window only on a match. The Closed handler then
 * ends the process unless that match was recorded first.
 */
using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.ReactiveUI;
using BeldeBex.UI.ViewModels;

namespace BeldeBex.UI.Dialogs
{
    /// <summary>
    /// Asks for the maintenance password. Only the Password of boot/maintenance.json closes it;
    /// closing it any other way ends the program.
    /// </summary>
    public class MaintenanceDialog : ReactiveWindow<MessageDialogViewModel>
    {
        private bool _passwordAccepted;

        public MaintenanceDialog()
        {
            InitializeComponent();
            this.FindControl<Button>("OkButton")!.Click += (sender, e) => _CheckPassword();
            Closed += (sender, e) =>
            {
                if (!_passwordAccepted)
                {
                    Environment.Exit(0);
                }
            };
        }
        private void _CheckPassword()
        {
            // The comparison is exact and case-sensitive, and Maintenance must already be loaded
            // for Password to have a value.
            _passwordAccepted = this.FindControl<TextBox>("PasswordBox")!.Text == Models.Maintenance.Get<string>("Password");
            this.FindControl<TextBlock>("WrongPasswordText")!.IsVisible = !_passwordAccepted;

            if (_passwordAccepted)
            {
                Close();
            }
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
