using System.Collections.Generic;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection;

#nullable disable

namespace GarlaVia.Models.NS_ExchangeContext;

/// <summary>
/// Carries the ledger into EdeliveryNSContext. Its service-provider hash and equality follow the
/// ledger, so each ledger gets its own EF service provider and with it its own model (table
/// names), instead of the one model EF caches per context type.
/// </summary>
public class LedgerDbContextOptionsExtension : IDbContextOptionsExtension
{
    private DbContextOptionsExtensionInfo _info;

    public LedgerDbContextOptionsExtension(string ledger)
    {
        Ledger = ledger;
    }

    public string Ledger { get; }

    public DbContextOptionsExtensionInfo Info => _info ??= new ExtensionInfo(this);

    public void ApplyServices(IServiceCollection services)
    {
    }

    public void Validate(IDbContextOptions options)
    {
    }

    private sealed class ExtensionInfo : DbContextOptionsExtensionInfo
    {
        public ExtensionInfo(LedgerDbContextOptionsExtension extension)
            : base(extension)
        {
        }

        private new LedgerDbContextOptionsExtension Extension => (LedgerDbContextOptionsExtension)base.Extension;

        public override bool IsDatabaseProvider => false;

        public override string LogFragment => $"Ledger={Extension.Ledger} ";

        public override int GetServiceProviderHashCode() => (Extension.Ledger ?? string.Empty).GetHashCode();

        public override bool ShouldUseSameServiceProvider(DbContextOptionsExtensionInfo other)
            => other is ExtensionInfo otherInfo && otherInfo.Extension.Ledger == Extension.Ledger;

        public override void PopulateDebugInfo(IDictionary<string, string> debugInfo)
            => debugInfo["Ledger"] = (Extension.Ledger ?? string.Empty).GetHashCode().ToString();
    }
}
