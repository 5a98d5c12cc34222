using ReactiveUI;
using BeldeBex.ViewModels;

namespace BeldeBex.UI.ViewModels
{
    /// <summary>
    /// What a message dialog shows: a title and a message.
    /// </summary>
    public class MessageDialogViewModel : ViewModelBase
    {
        private string? _title;
        public string? Title
        {
            get => _title;
            set => this.RaiseAndSetIfChanged(ref _title, value);
        }

        private string? _message;
        public string? Message
        {
            get => _message;
            set => this.RaiseAndSetIfChanged(ref _message, value);
        }
    }
}
