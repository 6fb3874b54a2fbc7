// Stand-in for two outside servers that cannot be had here: the Oxalis access point's REST API
// (POST outbox, POST inbox/{uuid}), serving from an Oxalis schema on MySQL/MariaDB, and the NHR
// registry's network lookup (GET search/networkLookup), answered from participants.json.
// Start: dotnet run --project stubs/OxalisStandIn --urls http://127.0.0.1:5100
// Settings (appsettings.json, or environment variables such as ConnectionStrings__Oxalis): the
// schema's connection string, its accounts with their passwords and the receivers each receives
// for, and the deployment id written to databasechangelog.
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using MySqlConnector;

namespace OxalisStandIn
{
    public class Program
    {
        private const string Api = "http://www.erst.dk/oxalis/api";
        private static readonly XNamespace Sbdh = "http://www.unece.org/cefact/namespaces/StandardBusinessDocumentHeader";

        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            var app = builder.Build();
            string connectionString = app.Configuration.GetConnectionString("Oxalis");
            var accounts = app.Configuration.GetSection("Accounts").Get<List<AccountSetting>>() ?? new List<AccountSetting>();
            CreateSchema(connectionString, accounts, app.Configuration["DeploymentId"]);

            // The service joins base URL and path as they stand, so "//outbox" folds to "/outbox".
            app.Use((context, next) =>
            {
                context.Request.Path = new PathString(Regex.Replace(context.Request.Path.Value ?? "/", "/{2,}", "/"));
                return next();
            });
            app.UseRouting();

            app.MapPost("/outbox", async (HttpContext context) =>
            {
                var account = Authenticate(context, accounts);
                if (account == null) return Results.Unauthorized();
                string body = await new StreamReader(context.Request.Body).ReadToEndAsync();
                XElement header;
                try
                {
                    header = XDocument.Parse(body).Root?.Element(Sbdh + "StandardBusinessDocumentHeader")
                        ?? throw new FormatException("No StandardBusinessDocumentHeader in the document.");
                }
                catch (Exception ex)
                {
                    return Error(400, "", "E-SBD", "The SBD could not be read: " + ex.Message);
                }
                return Xml(200, new XElement(XName.Get("messageResponse", Api), new XElement(XName.Get("messageUuid", Api), Send(connectionString, account, header, body))));
            });

            app.MapPost("/inbox/{uuid}", async (HttpContext context, string uuid) =>
            {
                var account = Authenticate(context, accounts);
                if (account == null) return Results.Unauthorized();
                string status = XDocument.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync()).Root?.Element(XName.Get("messageStatus", Api))?.Value;
                using var connection = Open(connectionString);
                int updated = Execute(connection, null,
                    "UPDATE Message m JOIN Account a ON a.id = m.account_id SET m.status = @status " +
                    "WHERE m.message_uuid = @uuid AND m.direction = 'IN' AND a.username = @username",
                    ("@status", status), ("@uuid", uuid), ("@username", account.Username));
                if (updated == 0) return Error(404, uuid, "E-NOTFOUND", "No inbox message " + uuid + " for account " + account.Username);
                return Xml(200, new XElement(XName.Get("messageResponse", Api), new XElement(XName.Get("messageUuid", Api), uuid)));
            });

            app.MapGet("/search/networkLookup", (string receiverId) =>
            {
                string[] parts = (receiverId ?? "").Split(':', 2);
                string file = Path.Combine(app.Environment.ContentRootPath, app.Configuration["ParticipantsFile"] ?? "participants.json");
                var found = new JsonArray();
                foreach (var modtager in JsonNode.Parse(File.ReadAllText(file)).AsArray())
                {
                    var participant = modtager["participant"];
                    if (parts.Length == 2 && (string)participant["KeyType"] == parts[0] && (string)participant["Key"] == parts[1])
                    {
                        found.Add(modtager.DeepClone());
                    }
                }
                return Results.Text(new JsonObject { ["modtagere"] = found }.ToJsonString(), "application/json");
            });

            app.Run();
        }

        /// <summary>
        /// Stores the OUT message and delivers it as an IN message, under the same UUID, to the
        /// account that receives for the SBDH receiver; without one the OUT message is ERROR.
        /// </summary>
        private static string Send(string connectionString, AccountSetting account, XElement header, string content)
        {
            var identification = header.Element(Sbdh + "DocumentIdentification");
            string uuid = identification?.Element(Sbdh + "InstanceIdentifier")?.Value;
            if (string.IsNullOrEmpty(uuid)) uuid = Guid.NewGuid().ToString();
            var sender = header.Element(Sbdh + "Sender")?.Element(Sbdh + "Identifier");
            var receiver = header.Element(Sbdh + "Receiver")?.Element(Sbdh + "Identifier");
            var scopes = header.Element(Sbdh + "BusinessScope")?.Elements(Sbdh + "Scope").ToList() ?? new List<XElement>();
            string Scope(string type, string part) => scopes.FirstOrDefault(s => s.Element(Sbdh + "Type")?.Value == type)?.Element(Sbdh + part)?.Value;
            var message = new Dictionary<string, object>
            {
                ["@uuid"] = uuid,
                ["@sender"] = sender?.Attribute("Authority")?.Value + "::" + sender?.Value,
                ["@receiver"] = receiver?.Attribute("Authority")?.Value + "::" + receiver?.Value,
                ["@documentType"] = Scope("DOCUMENTID", "InstanceIdentifier"),
                ["@process"] = Scope("PROCESSID", "Identifier") + "::" + Scope("PROCESSID", "InstanceIdentifier"),
            };

            using var connection = Open(connectionString);
            using var transaction = connection.BeginTransaction();
            object senderAccount = Scalar(connection, transaction, "SELECT id FROM Account WHERE username = @username", ("@username", account.Username));
            object receiverAccount = Scalar(connection, transaction, "SELECT account_id FROM Account_Receiver WHERE receiver = @receiver LIMIT 1", ("@receiver", receiver?.Value));
            long outId = Insert(connection, transaction, message, senderAccount, "OUT", "SENDING", content);
            // The IN copy is written straight into this same schema, and the OUT row becomes SENT
            // in the same transaction. A real Oxalis access point instead sends the document over
            // AS4 to the receiver's access point. Here the only failure a send can meet is the
            // missing receiving account handled below.
            if (receiverAccount != null)
            {
                Insert(connection, transaction, message, receiverAccount, "IN", "RECEIVED", content);
                Execute(connection, transaction, "UPDATE Message SET status = 'SENT' WHERE id = @id", ("@id", outId));
            }
            else
            {
                Execute(connection, transaction, "UPDATE Message SET status = 'ERROR', stacktrace = @stacktrace WHERE id = @id", ("@id", outId),
                    ("@stacktrace", "No account of this access point receives for " + receiver?.Value + "; the message could not be delivered."));
            }
            transaction.Commit();
            return uuid;
        }

        private static long Insert(MySqlConnection connection, MySqlTransaction transaction, Dictionary<string, object> message, object accountId, string direction, string status, string content)
        {
            using var command = Command(connection, transaction,
                "INSERT INTO Message (account_id, message_uuid, direction, status, sender, receiver, channel, document_type_id, peppol_process_id, received, created_date, stacktrace) " +
                "VALUES (@account, @uuid, @direction, @status, @sender, @receiver, 'AS4', @documentType, @process, NOW(6), NOW(6), NULL)",
                message.Select(p => (p.Key, p.Value)).Append(("@account", accountId)).Append(("@direction", direction)).Append(("@status", status)));
            command.ExecuteNonQuery();
            long id = command.LastInsertedId;
            Execute(connection, transaction, "INSERT INTO Message_Content (message_id, data) VALUES (@id, @data)", ("@id", id), ("@data", Encoding.UTF8.GetBytes(content)));
            Execute(connection, transaction, "INSERT INTO Message_Log (message_id, created_date, description) VALUES (@id, NOW(6), @description)", ("@id", id), ("@description", direction + " " + status));
            return id;
        }

        /// <summary>
        /// Creates the Oxalis tables that are missing, with the columns the service maps, and the
        /// accounts of the settings with the receivers they receive for.
        /// </summary>
        private static void CreateSchema(string connectionString, List<AccountSetting> accounts, string deploymentId)
        {
            var builder = new MySqlConnectionStringBuilder(connectionString);
            string database = builder.Database;
            builder.Database = "";
            using (var server = Open(builder.ConnectionString))
            {
                Execute(server, null, $"CREATE DATABASE IF NOT EXISTS `{database.Replace("`", "``")}`");
            }
            using var connection = Open(connectionString);
            Execute(connection, null,
                "CREATE TABLE IF NOT EXISTS Account (id INT AUTO_INCREMENT PRIMARY KEY, username VARCHAR(255) NOT NULL UNIQUE);" +
                "CREATE TABLE IF NOT EXISTS Account_Receiver (id INT AUTO_INCREMENT PRIMARY KEY, account_id INT NOT NULL, receiver VARCHAR(255) NOT NULL, UNIQUE (account_id, receiver));" +
                "CREATE TABLE IF NOT EXISTS Message (id BIGINT AUTO_INCREMENT PRIMARY KEY, account_id INT NOT NULL, message_uuid VARCHAR(64) NOT NULL, " +
                "direction VARCHAR(3) NOT NULL, status VARCHAR(32) NOT NULL, sender VARCHAR(255), receiver VARCHAR(255), channel VARCHAR(64), " +
                "document_type_id VARCHAR(512), peppol_process_id VARCHAR(512), received DATETIME(6) NOT NULL, created_date DATETIME(6) NOT NULL, stacktrace TEXT, INDEX (message_uuid));" +
                "CREATE TABLE IF NOT EXISTS Message_Content (message_id BIGINT PRIMARY KEY, data LONGBLOB);" +
                "CREATE TABLE IF NOT EXISTS Message_Log (id BIGINT AUTO_INCREMENT PRIMARY KEY, message_id BIGINT NOT NULL, created_date DATETIME(6) NOT NULL, description TEXT);" +
                "CREATE TABLE IF NOT EXISTS databasechangelog (ID VARCHAR(255) NOT NULL, AUTHOR VARCHAR(255) NOT NULL, FILENAME VARCHAR(255) NOT NULL, " +
                "DATEEXECUTED DATETIME NOT NULL, MD5SUM VARCHAR(35), PRIMARY KEY (ID, AUTHOR, FILENAME));");
            Execute(connection, null, "INSERT IGNORE INTO databasechangelog (ID, AUTHOR, FILENAME, DATEEXECUTED, MD5SUM) VALUES ('stand-in', 'stand-in', 'stand-in', NOW(), @deploymentId)",
                ("@deploymentId", deploymentId));
            foreach (var account in accounts)
            {
                Execute(connection, null, "INSERT IGNORE INTO Account (username) VALUES (@username)", ("@username", account.Username));
                foreach (string receiver in account.Receivers ?? new List<string>())
                {
                    Execute(connection, null, "INSERT IGNORE INTO Account_Receiver (account_id, receiver) SELECT id, @receiver FROM Account WHERE username = @username",
                        ("@receiver", receiver), ("@username", account.Username));
                }
            }
        }

        private static AccountSetting Authenticate(HttpContext context, List<AccountSetting> accounts)
        {
            if (!AuthenticationHeaderValue.TryParse(context.Request.Headers.Authorization, out var header) || header.Scheme != "Basic") return null;
            string[] credentials = Encoding.ASCII.GetString(Convert.FromBase64String(header.Parameter ?? "")).Split(':', 2);
            return accounts.FirstOrDefault(a => credentials.Length == 2 && a.Username == credentials[0] && a.Password == credentials[1]);
        }

        private static IResult Error(int statusCode, string uuid, string code, string message)
        {
            return Xml(statusCode, new XElement(XName.Get("errorResponse", Api),
                new XElement(XName.Get("messageUuid", Api), uuid),
                new XElement(XName.Get("errors", Api), new XElement(XName.Get("errorCode", Api), code), new XElement(XName.Get("errorMessage", Api), message))));
        }

        private static IResult Xml(int statusCode, XElement root)
        {
            return Results.Text(root.ToString(), "application/xml", Encoding.UTF8, statusCode);
        }

        private static MySqlConnection Open(string connectionString)
        {
            var connection = new MySqlConnection(connectionString);
            connection.Open();
            return connection;
        }

        private static MySqlCommand Command(MySqlConnection connection, MySqlTransaction transaction, string sql, IEnumerable<(string Name, object Value)> parameters)
        {
            var command = new MySqlCommand(sql, connection, transaction);
            foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
            return command;
        }

        private static int Execute(MySqlConnection connection, MySqlTransaction transaction, string sql, params (string Name, object Value)[] parameters)
        {
            using var command = Command(connection, transaction, sql, parameters);
            return command.ExecuteNonQuery();
        }

        private static object Scalar(MySqlConnection connection, MySqlTransaction transaction, string sql, params (string Name, object Value)[] parameters)
        {
            using var command = Command(connection, transaction, sql, parameters);
            return command.ExecuteScalar();
        }
    }

    public class AccountSetting
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public List<string> Receivers { get; set; }
    }
}
