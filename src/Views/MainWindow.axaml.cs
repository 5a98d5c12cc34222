/*
 * A ReactiveUI window for MainWindowViewModel that loads its XAML, then follows the view model's
 * Icon, setting the window icon from each new value and clearing it when Icon is null.
 */
using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.ReactiveUI;
using ReactiveUI;
using BeldeBex.ViewModels;

namespace BeldeBex.Views
{
    public class MainWindow : ReactiveWindow<MainWindowViewModel>
    {
        public MainWindow()
        {
            InitializeComponent();
            // The view model holds a Bitmap; the window wants it as a WindowIcon.
            this.WhenAnyValue(x => x.ViewModel!.Icon)
                .Subscribe(icon => Icon = icon is null ? null : new WindowIcon(icon));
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
