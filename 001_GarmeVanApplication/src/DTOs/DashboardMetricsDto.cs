/*
 * Gathers dashboard figures: decimal money totals, integer customer counts, recent transactions as
 * domain entities, and top debtors. Both lists start empty, so readers need no null checks.
 */
using System.Collections.Generic;
using GarmeVan.Domain.Entities;

namespace GarmeVan.Application.DTOs
{
    public class DashboardMetricsDto
    {
        public decimal TotalReceivable { get; set; }
        public int ActiveCustomersCount { get; set; }
        public decimal TodayDebt { get; set; }
        public decimal TodayPayment { get; set; }
        public int OverdueCustomersCount { get; set; }
        public decimal MonthPayment { get; set; }
        public List<AccountTransaction> RecentTransactions { get; set; } = new();
        public List<CustomerDebtDto> TopDebtors { get; set; } = new();
    }
}
