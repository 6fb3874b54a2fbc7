using Microsoft.EntityFrameworkCore;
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
            ((IDbContextOptionsBuilderInfrastructure)optionsBuilder).AddOrUpdateExtension(new LedgerDbContextOptionsExtension(ledger));
            return new EdeliveryNSContext(optionsBuilder.Options);
        }
    }
}
