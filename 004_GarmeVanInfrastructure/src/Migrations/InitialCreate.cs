using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using GarmeVan.Infrastructure.Persistence;

#nullable disable

namespace GarmeVan.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(GarmeVanDbContext))]
    [Migration("20261121180027_InitialCreate")]
    public partial class InitialCreate : Migration
    {
    }
}
