/*
 * Applies Entity Framework Core migrations to each schema on a MySQL server that contains the
 * required tables and returns a text log with one line per migrated or failed schema.
 * MigrateMysqlDatabases lists all schema names through GetSchemas and filters them with
 * SchemaHasRequiredTables. For each remaining schema it builds a context with retry and timeout
 * settings and calls Migrate. Errors within a schema are caught and logged into the response so
 * the others still run, while a failure to list schemas propagates to the caller.
 */
using MySql.Data.MySqlClient;
using GarlaVia.Models.OxalisContext;
using Microsoft.EntityFrameworkCore;

namespace GarlaVia.StartupConfigs
{
    public static class Setup
    {
        /// <summary>
        /// Schemas lacking the required tables add nothing to the response, so an empty string
        /// means no schema was migrated or failed.
        /// </summary>
        public static string MigrateMysqlDatabases(string databaseServer, string databaseUser, string databasePassword, string port)
        {
            var schemas = GetSchemas(databaseServer, databaseUser, databasePassword, port);
            if (schemas == null)
            {
                throw new Exception("GetSchemas returned null.");
            }

            String response = "";
            foreach (var schema in schemas)
            {
                try
                {
                    // Throwing here goes to the per-schema catch, which records the name as an
                    // error line.
                    if (string.IsNullOrWhiteSpace(schema))
                    {
                        throw new Exception("Schema name is null or empty.");
                    }

                    // Check if the schema has the required tables
                    if (SchemaHasRequiredTables(databaseServer, databaseUser, databasePassword, schema, port))
                    {
                        // Create the connection string for the current schema
                        var connectionString = $"Server={databaseServer};Database={schema};User={databaseUser};Password={databasePassword};Port={port};";
                        var options = new DbContextOptionsBuilder<OxalisDBContext>()
                            .UseMySql(connectionString, ServerVersion.AutoDetect(connectionString), mySqlOptions =>
                            {
                                // Retries transient failures up to 5 times with at most 30 seconds
                                // between attempts; null adds no extra error numbers to retry on.
                                // Each command may run for 60 seconds.
                                mySqlOptions.EnableRetryOnFailure(5, TimeSpan.FromSeconds(30), null);
                                mySqlOptions.CommandTimeout(60);
                            })
                            .Options;

                        if (options == null)
                        {
                            throw new Exception("DbContextOptionsBuilder.Options is null.");
                        }

                        OxalisDBContext context = null;
                        try
                        {
                            context = new OxalisDBContext(options);
                        }
                        catch (Exception ex)
                        {
                            throw new Exception($"Failed to create OxalisDBContext for schema '{schema}': {ex.Message}");
                        }
                        
                        if (context == null)
                        {
                            throw new Exception("OxalisDBContext is null after instantiation.");
                        }

                        // Apply migrations for the current schema
                        try
                        {
                            context.Database.Migrate();
                            response += schema + " migrated successfully." + Environment.NewLine;
                        }
                        catch (Exception ex)
                        {
                            // Only the inner message is kept; the outer catch turns it into the
                            // schema's error line after the finally block runs.
                            throw new Exception($"Migration failed for schema '{schema}': {ex.Message}");
                        }
                        finally
                        {
                            // Disposes the context whether migration succeeded or threw.
                            context.Dispose();
                        }
                    }
                }
                catch (Exception ex)
                {
                    response += schema + " ERROR " + ex.Message + Environment.NewLine;
                }
            }
            return response;
        }

        /// <summary>
        /// Returns every schema on the server, including MySQL's own, which are dropped later
        /// because they lack the required tables. Connection or query errors are not caught here.
        /// </summary>
        private static List<string> GetSchemas(string server, string user, string password, string port)
        {
            var schemas = new List<string>();
            var connectionString = $"Server={server};User={user};Password={password};Database=information_schema;Port={port};";
            using (var connection = new MySqlConnection(connectionString))
            {
                connection.Open();
                using (var command = new MySqlCommand("SELECT SCHEMA_NAME FROM SCHEMATA", connection))
                {
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            schemas.Add(reader.GetString(0));
                        }
                    }
                }
            }
            return schemas;
        }

        /// <summary>
        /// Checks only that the five tables exist, stopping at the first missing one; exceptions
        /// reach the caller's per-schema catch.
        /// </summary>
        private static bool SchemaHasRequiredTables(string server, string user, string password, string schema, string port)
        {
            var requiredTables = new List<string> { "Account", "Account_Receiver", "Message", "Message_Content", "Message_Log" };
            var connectionString = $"Server={server};Database={schema};Port={port};User={user};Password={password};";
            using (var connection = new MySqlConnection(connectionString))
            {
                connection.Open();
                foreach (var table in requiredTables)
                {
                    using (var command = new MySqlCommand("SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = @schema AND table_name = @table", connection))
                    {
                        command.Parameters.AddWithValue("@schema", schema);
                        command.Parameters.AddWithValue("@table", table);
                        var result = (long)command.ExecuteScalar();
                        if (result == 0)
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }
    }
}
