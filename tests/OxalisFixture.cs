/*
 * Prepares the shared test environment once for the Oxalis collection. It resets the test schemas
 * in MariaDB and launches the OxalisStandIn build as a child dotnet process on a free loopback
 * port. It then starts the service with that URL as its first NHR base URL. The static helpers
 * seed Message rows and read statuses over a new MySQL connection per call. Dispose closes the
 * client, then the service, then stops the process.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using GarlaVia;
using MySqlConnector;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Backend.Tests;

/// <summary>
/// Ties the Oxalis collection to one OxalisFixture. With parallelization off for the assembly,
/// tests sharing its schema and process run one after another.
/// </summary>
[CollectionDefinition("Oxalis")]
public class OxalisCollection : ICollectionFixture<OxalisFixture>
{
}

/// <summary>
/// MariaDB (started by .ci/run), a fresh Oxalis schema served by the stand-in in stubs/ as a
/// process on 127.0.0.1, and the service started by its own Program after both.
/// </summary>
public class OxalisFixture : IDisposable
{
    public const string Schema = "oxalis_test";
    public const string EmptySchema = "oxalis_test_empty";
    public const string DeploymentId = "9:test-deployment";
    private Process _standIn;

    public OxalisFixture()
    {
        // Both credentials are defaulted only when no user name is set; a set user name leaves the
        // password as the environment has it.
        if (Environment.GetEnvironmentVariable("MysqlCredentials_USERNAME") == null)
        {
            Environment.SetEnvironmentVariable("MysqlCredentials_USERNAME", "edelivery");
            Environment.SetEnvironmentVariable("MysqlCredentials_PASSWORD", "edelivery");
        }
        // An empty schema name connects without a default database. Schema is only dropped here,
        // while EmptySchema is rebuilt holding just a Message table.
        Execute("", $"DROP DATABASE IF EXISTS {Schema}; DROP DATABASE IF EXISTS {EmptySchema}; " +
            $"CREATE DATABASE {EmptySchema}; CREATE TABLE {EmptySchema}.Message (id INT PRIMARY KEY);");
        StartStandIn();
        // StartStandIn has to run first, because StandInUrl is only set there and the service
        // takes it as its NHR base URL.
        Service = new ServiceFactory { Settings = [("NHRBaseURLs:0", StandInUrl)] };
        Client = Service.CreateClient();
    }

    public ServiceFactory Service { get; }
    public HttpClient Client { get; }
    public string StandInUrl { get; private set; }
    public static string MySqlUser => Environment.GetEnvironmentVariable("MysqlCredentials_USERNAME");
    public static string MySqlPassword => Environment.GetEnvironmentVariable("MysqlCredentials_PASSWORD");

    public static string RepositoryRoot()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(folder.FullName, "Backend.slnx"))) folder = folder.Parent;
        return folder.FullName;
    }

    public void StartStandIn()
    {
        // The port is picked only on the first start. Port 0 on loopback lets the system choose a
        // free one, and the listener is stopped so the process can bind it. Restarts keep the URL
        // the service was given.
        if (StandInUrl == null)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            StandInUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
            listener.Stop();
        }
        string folder = Path.Combine(RepositoryRoot(), "stubs", "OxalisStandIn");
        // The parent of the output folder names the build configuration, for example Debug for
        // bin/Debug/net10.0. This launches the matching OxalisStandIn build.
        string configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
        var start = new ProcessStartInfo("dotnet", $"bin/{configuration}/net10.0/OxalisStandIn.dll --urls {StandInUrl}") { WorkingDirectory = folder };
        start.Environment["ConnectionStrings__Oxalis"] = ConnectionString(Schema);
        start.Environment["DeploymentId"] = DeploymentId;
        start.Environment["Accounts__3__Username"] = "direct";
        start.Environment["Accounts__3__Password"] = "direct-password";
        _standIn = Process.Start(start);
        using var probe = new HttpClient();
        // Polls a lookup until it answers with success. A thrown exception is swallowed only while
        // i is below 100, so after 100 failures, about 20 seconds of 200 ms sleeps, the exception
        // ends the fixture's construction.
        for (int i = 0; ; i++)
        {
            try
            {
                if (probe.GetAsync(StandInUrl + "search/networkLookup?receiverId=GLN:0").Result.IsSuccessStatusCode) return;
            }
            catch (Exception) when (i < 100)
            {
            }
            Thread.Sleep(200);
        }
    }

    public void StopStandIn()
    {
        _standIn.Kill(true);
        _standIn.WaitForExit();
    }

    public static string ConnectionString(string schema) =>
        $"Server=127.0.0.1;Port=3306;Database={schema};User={MySqlUser};Password={MySqlPassword}";

    /// <summary>
    /// Opens a new connection for each call and returns ExecuteScalar's result, the first column of
    /// the first row, such as a COUNT(*) value.
    /// </summary>
    public static object Execute(string schema, string sql, params (string, object)[] parameters)
    {
        using var connection = new MySqlConnection(ConnectionString(schema));
        connection.Open();
        using var command = new MySqlCommand(sql, connection);
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        return command.ExecuteScalar();
    }

    /// <summary>
    /// A message of the account "direct" as Oxalis stores it, without content; returns its UUID.
    /// </summary>
    public static string InsertMessage(string direction, string status, string uuid = null)
    {
        // A given UUID lets a test store an outbound and an inbound copy under one UUID. The row
        // is built from the Account row named direct; without that account nothing is inserted,
        // and the UUID is still returned.
        uuid ??= Guid.NewGuid().ToString();
        Execute(Schema, "INSERT INTO Message (account_id, message_uuid, direction, status, sender, receiver, document_type_id, received, created_date) " +
            "SELECT id, @uuid, @direction, @status, 'iso6523-actorid-upis::0088:5790000000001', 'iso6523-actorid-upis::0088:5790000000002', 'Invoice', NOW(), NOW() FROM Account WHERE username = @username",
            ("@uuid", uuid), ("@direction", direction), ("@status", status), ("@username", "direct"));
        return uuid;
    }

    public static string Status(string uuid, string direction) =>
        (string)Execute(Schema, "SELECT status FROM Message WHERE message_uuid = @uuid AND direction = @direction", ("@uuid", uuid), ("@direction", direction));

    public static MySQLDBInfo MySqlInfo => new() { MySQLServer = "127.0.0.1", MySQLDatabase = Schema, MySQLUsername = MySqlUser, MySQLPassword = MySqlPassword };

    public static string MySqlInfoXml(string root = "MySQLDBInfo") =>
        $"<{root}><MySQLServer>127.0.0.1</MySQLServer><MySQLDatabase>{Schema}</MySQLDatabase><MySQLUsername>{MySqlUser}</MySQLUsername><MySQLPassword>{MySqlPassword}</MySQLPassword></{root}>";

    public Task<XElement> Post(string url, string xml) => Client.PostXml(url, xml);

    public void Dispose()
    {
        Client.Dispose();
        Service.Dispose();
        StopStandIn();
    }
}
