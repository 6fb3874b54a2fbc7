// Stand-in for SQL Server, which cannot run here: UseSqlServer hands the context on to EF Core's
// SQLite provider, with one database file per Data Source and Initial Catalog of the connection
// string, in the folder that SQLSERVER_STANDIN_DIR names (default: SqlServerStandIn under the
// working folder). The tables a context's model needs are created when its database is first
// used, and a primary-key or unique violation reaches the caller as SQL Server's would, as a
// SqlException with Number 2627; a string longer than its column is refused before anything is
// written, as SqlException 2628 ("String or binary data would be truncated"). Built instead of
// Microsoft.EntityFrameworkCore.SqlServer when the build property SqlServerStandIn is true.
using System.Collections.Concurrent;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Microsoft.EntityFrameworkCore
{
    public static class SqlServerDbContextOptionsExtensions
    {
        public static DbContextOptionsBuilder UseSqlServer(this DbContextOptionsBuilder optionsBuilder, string connectionString, Action<SqlServerDbContextOptionsBuilder> sqlServerOptionsAction = null)
        {
            optionsBuilder.UseSqlite(SqlServerStandIn.SqliteConnectionString(connectionString), sqlite => sqlServerOptionsAction?.Invoke(new SqlServerDbContextOptionsBuilder(sqlite)));
            return optionsBuilder.AddInterceptors(SqlServerStandIn.Instance);
        }

        public static DbContextOptionsBuilder<TContext> UseSqlServer<TContext>(this DbContextOptionsBuilder<TContext> optionsBuilder, string connectionString, Action<SqlServerDbContextOptionsBuilder> sqlServerOptionsAction = null)
            where TContext : DbContext
        {
            return (DbContextOptionsBuilder<TContext>)UseSqlServer((DbContextOptionsBuilder)optionsBuilder, connectionString, sqlServerOptionsAction);
        }
    }

    public class SqlServerDbContextOptionsBuilder
    {
        private readonly SqliteDbContextOptionsBuilder _sqlite;

        internal SqlServerDbContextOptionsBuilder(SqliteDbContextOptionsBuilder sqlite)
        {
            _sqlite = sqlite;
        }

        /// <summary>
        /// A local database file has no transient network faults to retry, so this only keeps the
        /// call's form.
        /// </summary>
        public SqlServerDbContextOptionsBuilder EnableRetryOnFailure(int maxRetryCount, TimeSpan maxRetryDelay, IEnumerable<int> errorNumbersToAdd)
        {
            return this;
        }

        public SqlServerDbContextOptionsBuilder CommandTimeout(int? commandTimeout)
        {
            _sqlite.CommandTimeout(commandTimeout);
            return this;
        }
    }

    internal sealed class SqlServerStandIn : IDbConnectionInterceptor, IDbCommandInterceptor, ISaveChangesInterceptor
    {
        public static readonly SqlServerStandIn Instance = new SqlServerStandIn();

        private readonly ConcurrentDictionary<(string, IModel), bool> _created = new ConcurrentDictionary<(string, IModel), bool>();

        public static string SqliteConnectionString(string sqlServerConnectionString)
        {
            var sqlServer = new DbConnectionStringBuilder { ConnectionString = sqlServerConnectionString };
            string folder = Environment.GetEnvironmentVariable("SQLSERVER_STANDIN_DIR") ?? Path.Combine(Directory.GetCurrentDirectory(), "SqlServerStandIn");
            Directory.CreateDirectory(folder);
            string name = Part(sqlServer, "Data Source") + "_" + Part(sqlServer, "Initial Catalog");
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }
            return new SqliteConnectionStringBuilder { DataSource = Path.Combine(folder, name + ".db") }.ToString();
        }

        private static string Part(DbConnectionStringBuilder builder, string key)
        {
            return builder.TryGetValue(key, out object value) ? value.ToString() : string.Empty;
        }

        /// <summary>
        /// Creates the tables of the context's model that the database lacks, once per database and
        /// model; each ledger's model has its own table names.
        /// </summary>
        public void ConnectionOpened(DbConnection connection, ConnectionEndEventData eventData)
        {
            DbContext context = eventData.Context;
            if (context == null || _created.ContainsKey((connection.ConnectionString, context.Model)))
            {
                return;
            }
            lock (_created)
            {
                if (!_created.ContainsKey((connection.ConnectionString, context.Model)))
                {
                    CreateTables(connection, context);
                    _created[(connection.ConnectionString, context.Model)] = true;
                }
            }
        }

        private static void CreateTables(DbConnection connection, DbContext context)
        {
            // Write-ahead logging lets a reader and a writer work at once, as on SQL Server.
            string script = "PRAGMA journal_mode=WAL;" + context.Database.GenerateCreateScript()
                .Replace("CREATE TABLE ", "CREATE TABLE IF NOT EXISTS ")
                .Replace("CREATE UNIQUE INDEX ", "CREATE UNIQUE INDEX IF NOT EXISTS ")
                .Replace("CREATE INDEX ", "CREATE INDEX IF NOT EXISTS ");
            using DbCommand command = connection.CreateCommand();
            command.CommandText = script;
            command.ExecuteNonQuery();
        }

        public Task ConnectionOpenedAsync(DbConnection connection, ConnectionEndEventData eventData, CancellationToken cancellationToken = default)
        {
            ConnectionOpened(connection, eventData);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Turns SQLite's key violations into the SqlException that SQL Server gives for them.
        /// </summary>
        public void CommandFailed(DbCommand command, CommandErrorEventData eventData)
        {
            // SQLITE_CONSTRAINT_PRIMARYKEY and SQLITE_CONSTRAINT_UNIQUE.
            if (eventData.Exception is SqliteException sqlite && (sqlite.SqliteExtendedErrorCode == 1555 || sqlite.SqliteExtendedErrorCode == 2067))
            {
                throw new SqlException(sqlite.Message, 2627, sqlite);
            }
        }

        public Task CommandFailedAsync(DbCommand command, CommandErrorEventData eventData, CancellationToken cancellationToken = default)
        {
            CommandFailed(command, eventData);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Refuses a string longer than its column's maximum length, as SQL Server does; SQLite
        /// itself keeps any length.
        /// </summary>
        public InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
        {
            foreach (var entry in eventData.Context.ChangeTracker.Entries().Where(e => e.State == EntityState.Added || e.State == EntityState.Modified))
            {
                foreach (var property in entry.Properties)
                {
                    if (property.CurrentValue is string value && property.Metadata.GetMaxLength() < value.Length)
                    {
                        string message = $"String or binary data would be truncated in table '{entry.Metadata.GetTableName()}', column '{property.Metadata.GetColumnName()}'.";
                        throw new DbUpdateException(message, new SqlException(message, 2628, null), new[] { entry });
                    }
                }
            }
            return result;
        }

        public ValueTask<InterceptionResult<int>> SavingChangesAsync(DbContextEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default)
        {
            return new ValueTask<InterceptionResult<int>>(SavingChanges(eventData, result));
        }
    }
}

namespace Microsoft.Data.SqlClient
{
    public sealed class SqlException : DbException
    {
        internal SqlException(string message, int number, Exception innerException)
            : base(message, innerException)
        {
            Number = number;
        }

        public int Number { get; }
    }
}
