/*
 * Holds the current view model and replaces it with a type resolved from the DI container or with
 * a given instance. Both paths first ask for confirmation when leaving a SettingsViewModel with
 * unsaved changes. If the user declines, the view stays unchanged. Every accepted navigation
 * raises CurrentViewChanged.
 */
using System;
using System.Windows;
using GarmeVan.Application.Services;
using Microsoft.Extensions.DependencyInjection;

namespace GarmeVan.Desktop.Services;

public class NavigationService : INavigationService
{
    private readonly IServiceProvider _serviceProvider;
    private object? _currentView;

    public NavigationService(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public object? CurrentView
    {
        get => _currentView;
        // Only this setter raises the event. It fires on every navigation, even when the new value
        // is the same object as the old one.
        private set
        {
            _currentView = value;
            CurrentViewChanged?.Invoke();
        }
    }

    public event Action? CurrentViewChanged;

    public void NavigateTo<TViewModel>() where TViewModel : class
    {
        NavigateTo(typeof(TViewModel));
    }

    public void NavigateTo(Type viewModelType)
    {
        // Check if current view is SettingsViewModel and has unsaved changes
        if (_currentView is ViewModels.SettingsViewModel svm && svm.HasUnsavedChanges())
        {
            var result = System.Windows.MessageBox.Show("Kaydedilmemiş değişiklikleriniz var. Sayfadan ayrılmak istiyor musunuz?", 
                "Değişiklikler Kaydedilmedi", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result == MessageBoxResult.No) return;
        }

        // GetRequiredService throws if the type is not registered. In that case the current view
        // stays as it was.
        CurrentView = _serviceProvider.GetRequiredService(viewModelType);
    }

    public void NavigateTo(object viewModel)
    {
        // Check if current view is SettingsViewModel and has unsaved changes
        if (_currentView is ViewModels.SettingsViewModel svm && svm.HasUnsavedChanges())
        {
            var result = System.Windows.MessageBox.Show("Kaydedilmemiş değişiklikleriniz var. Sayfadan ayrılmak istiyor musunuz?", 
                "Değişiklikler Kaydedilmedi", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result == MessageBoxResult.No) return;
        }

        CurrentView = viewModel;
    }
}
