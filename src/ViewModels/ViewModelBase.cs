/*
 * Shared ReactiveObject base that gives view models property-change notification.
 */
using ReactiveUI;

namespace BeldeBex.ViewModels
{
    public class ViewModelBase : ReactiveObject
    {
    }
}
