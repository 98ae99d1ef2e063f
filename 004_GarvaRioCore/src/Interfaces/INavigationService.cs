/*
 * Navigation contract accepting either a view model type it can construct with new() or an
 * existing instance.
 */
using GarvaRio.Core.ViewModels;

namespace GarvaRio.Core.Interfaces;

public interface INavigationService
{
    void NavigateTo<T>() where T : ViewModelBase, new();
    void NavigateTo(ViewModelBase viewModel);
}
