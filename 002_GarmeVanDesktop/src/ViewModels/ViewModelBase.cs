/*
 * Base for view models. The MVVM Toolkit generates observable IsBusy and ErrorMessage properties
 * from the two fields.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace GarmeVan.Desktop.ViewModels;

public partial class ViewModelBase : ObservableObject
{
    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string? _errorMessage;
}
