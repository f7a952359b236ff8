/*
 * Declares the customer contract: lookup by id or code, listing and search with an inactive
 * filter, balance listings, create and update, delete-or-deactivate, balance and transaction
 * checks, code generation and Excel import.
 */
using GarmeVan.Application.DTOs;
using GarmeVan.Domain.Entities;

namespace GarmeVan.Application.Services;

public interface ICustomerService
{
    /// <summary>
    /// GetByIdAsync and GetByCodeAsync return nullable customers, so callers must handle a null
    /// result.
    /// </summary>
    Task<Customer?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);
    Task<Customer?> GetByCodeAsync(string code, CancellationToken cancellationToken = default);
    /// <summary>
    /// showInactive defaults to false in GetAllAsync, SearchAsync and
    /// GetCustomersWithBalancesAsync, so callers that omit it pass false.
    /// </summary>
    Task<List<Customer>> GetAllAsync(bool showInactive = false, CancellationToken cancellationToken = default);
    Task<List<Customer>> SearchAsync(string searchTerm, bool showInactive = false, CancellationToken cancellationToken = default);
    /// <summary>
    /// searchTerm is optional here, unlike in SearchAsync where it must be passed.
    /// </summary>
    Task<List<CustomerDebtDto>> GetCustomersWithBalancesAsync(string? searchTerm = null, bool showInactive = false, CancellationToken cancellationToken = default);

    Task<Customer> CreateAsync(Customer customer, CancellationToken cancellationToken = default);
    Task UpdateAsync(Customer customer, CancellationToken cancellationToken = default);

    /// <summary>
    /// Hesabı varsa pasifleştirir, yoksa hard-delete yapar (true = pasifleştirildi).
    /// </summary>
    Task<bool> DeleteOrDeactivateAsync(Guid id, CancellationToken cancellationToken = default);

    Task<decimal> CalculateBalanceAsync(Guid customerId, CancellationToken cancellationToken = default);
    Task<bool> HasTransactionsAsync(Guid customerId, CancellationToken cancellationToken = default);

    Task<string> GenerateNextCustomerCodeAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Excel (.xlsx) dosyasından müşteri listesini içe aktarır.
    /// </summary>
    Task<ImportCustomersResult> ImportFromExcelAsync(
        string filePath,
        CancellationToken cancellationToken = default);
}
