namespace GarmeVan.Application.Services;

/// <summary>
/// Görünümler arası gezinme için UI'dan bağımsız soyutlama.
/// </summary>
public interface INavigationService
{
    /// <summary>
    /// Null until the first navigation.
    /// </summary>
    object? CurrentView { get; }

    /// <summary>
    /// Raised after CurrentView is replaced.
    /// </summary>
    event Action? CurrentViewChanged;

    /// <summary>
    /// Three overloads allow navigation by generic type, by runtime type, or to a view model that
    /// already exists.
    /// </summary>
    void NavigateTo<TViewModel>() where TViewModel : class;

    void NavigateTo(Type viewModelType);

    void NavigateTo(object viewModel);
}
