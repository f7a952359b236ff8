/*
 * Shapes a customer for debt lists: id, code, name, optional phone, decimal balance, and tag
 * badges, which start as an empty list.
 */
using System;
using System.Collections.Generic;
using GarmeVan.Application.Services;

namespace GarmeVan.Application.DTOs
{
    public class CustomerDebtDto
    {
        public Guid Id { get; set; }
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string? Phone { get; set; }
        public decimal Balance { get; set; }
        public List<CustomerTagBadge> Tags { get; set; } = [];
    }
}
