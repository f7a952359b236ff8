/*
 * Loads overdue account transactions into a bindable collection and opens a customer's detail view
 * from that list. Loading starts from the constructor without being awaited and can be rerun
 * through the generated command. Failures set a user-facing ErrorMessage and are logged.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using GarmeVan.Application.Services;
using GarmeVan.Domain.Entities;

namespace GarmeVan.Desktop.ViewModels;

public partial class OverdueViewModel : ViewModelBase
{
    private readonly ITransactionService _transactionService;
    private readonly INavigationService _navigationService;

    public ObservableCollection<AccountTransaction> OverdueTransactions { get; } = new();

    public OverdueViewModel(
        ITransactionService transactionService,
        INavigationService navigationService)
    {
        _transactionService = transactionService;
        _navigationService = navigationService;

        // Fire-and-forget: the constructor returns before data arrives. LoadOverdueAsync catches
        // its own exceptions, so the discarded task does not fault.
        _ = LoadOverdueAsync();
    }

    [RelayCommand]
    public async Task LoadOverdueAsync()
    {
        IsBusy = true;
        // Cleared first so a message from an earlier failed attempt does not survive a successful
        // reload.
        ErrorMessage = null;

        try
        {
            var items = await _transactionService.GetOverdueTransactionsAsync();
            // The list is cleared only after the fetch returns, so a failure leaves the previous
            // rows visible.
            OverdueTransactions.Clear();
            foreach (var item in items)
            {
                OverdueTransactions.Add(item);
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = "Vadesi geçen borçlar yüklenirken bir hata oluştu.";
            Log.Error(ex, "Vadesi geçenler listesi yüklenemedi.");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void NavigateToCustomerDetail(Guid customerId)
    {
        // A detail view model is resolved from the app's service container on every navigation.
        // LoadCustomer receives the id before the instance is handed to the navigation service.
        var view = App.Services.GetRequiredService<CustomerDetailViewModel>();
        view.LoadCustomer(customerId);
        _navigationService.NavigateTo(view);
    }
}
