using CommunityToolkit.Mvvm.ComponentModel;

namespace F_WRITER_App.ViewModels
{
    /// <summary>
    /// Base of the page view models: change notification for the bindings.
    /// </summary>
    class ViewModelBase : ObservableObject
    {
    }
}
