using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Configuration;
using GarlaVia.Models.NS_ExchangeContext;

namespace GarlaVia.Database
{
    /// <summary>
    /// Builds the ERP context for one ledger (company) on SQL Server.
    /// </summary>
    public class NSDBContextProvider : INSDBContextProvider
    {
        public EdeliveryNSContext CreateDbContext(IConfiguration configuration, string connectionString, string ledger)
        {
            var optionsBuilder = new DbContextOptionsBuilder<EdeliveryNSContext>();
            optionsBuilder.UseSqlServer(connectionString);
            // Each ledger has its own EF service provider (see LedgerDbContextOptionsExtension), so
            // an ERP with more than twenty companies must not be refused for having many.
            optionsBuilder.ConfigureWarnings(warnings => warnings.Ignore(CoreEventId.ManyServiceProvidersCreatedWarning));
            ((IDbContextOptionsBuilderInfrastructure)optionsBuilder).AddOrUpdateExtension(new LedgerDbContextOptionsExtension(ledger));
            return new EdeliveryNSContext(optionsBuilder.Options);
        }
    }
}
