/*
 * Builds an EdeliveryNSContext from configuration, a connection string and a ledger; the
 * controllers receive it by injection.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using GarlaVia.Models.NS_ExchangeContext;

public interface INSDBContextProvider
{
    EdeliveryNSContext CreateDbContext(IConfiguration configuration,string connectionString,string ledger);
}
