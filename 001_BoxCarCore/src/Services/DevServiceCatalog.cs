namespace BoxCar.Core.Services;

/// <summary>
/// The dev services BoxCar can start, each from its publisher's own image. In
/// <see cref="DevService.ConnectionFormat"/>, <c>{port}</c> is the host port of the first port and
/// <c>{password}</c> the generated password.
/// </summary>
public static class DevServiceCatalog
{
    public static readonly DevService PostgreSql = new(
        Id: "postgres",
        Name: "PostgreSQL",
        Summary: "Relational database",
        Image: "postgres:17",
        License: "PostgreSQL License",
        LicenseUrl: "https://www.postgresql.org/about/licence/",
        Ports: [new(5432, "PostgreSQL")],
        Environment: new Dictionary<string, string> { ["POSTGRES_PASSWORD"] = DevServiceCompose.Password },
        ConnectionFormat: "postgresql://postgres:{password}@localhost:{port}/postgres",
        Admin: new DevServiceAdmin(
            Name: "pgAdmin",
            Image: "dpage/pgadmin4",
            License: "PostgreSQL License",
            LicenseUrl: "https://www.pgadmin.org/licence/",
            ContainerPort: 80,
            HostPort: 5050,
            Environment: new Dictionary<string, string>
            {
                ["PGADMIN_DEFAULT_EMAIL"] = "pgadmin4@pgadmin.org",
                ["PGADMIN_DEFAULT_PASSWORD"] = DevServiceCompose.Password,
            },
            Username: "pgadmin4@pgadmin.org",
            // pgAdmin reads this on its first start, so the database is already listed.
            Files: new Dictionary<string, string>
            {
                ["/pgadmin4/servers.json"] = """
                    {"Servers": {"1": {"Name": "PostgreSQL", "Group": "Servers", "Host": "postgres", "Port": 5432,
                      "MaintenanceDB": "postgres", "Username": "postgres", "SSLMode": "prefer"}}}
                    """,
            },
            Note: "The server is listed under Servers; it asks once for the same password."));

    /// <summary>The image is built for Intel only, and runs only once its licence terms are accepted.</summary>
    public static readonly DevService SqlServer = new(
        Id: "sqlserver",
        Name: "SQL Server",
        Summary: "Microsoft SQL Server 2022, Developer edition",
        Image: "mcr.microsoft.com/mssql/server:2022-latest",
        License: "SQL Server Developer edition licence terms",
        LicenseUrl: "https://go.microsoft.com/fwlink/?linkid=857698",
        Ports: [new(1433, "SQL Server")],
        Environment: new Dictionary<string, string>
        {
            ["MSSQL_PID"] = "Developer",
            ["MSSQL_SA_PASSWORD"] = DevServiceCompose.Password,
        },
        ConnectionFormat: "Server=localhost,{port};User Id=sa;Password={password};TrustServerCertificate=True",
        Platform: "linux/amd64",
        Eula: new DevServiceEula(
            "SQL Server Developer edition licence terms",
            "https://go.microsoft.com/fwlink/?linkid=857698",
            "ACCEPT_EULA",
            "Y"));

    public static readonly DevService Redis = new(
        Id: "redis",
        Name: "Redis",
        Summary: "In-memory cache and data store",
        // 7.2 is the last release under the BSD licence.
        Image: "redis:7.2",
        License: "BSD 3-Clause",
        LicenseUrl: "https://github.com/redis/redis/blob/7.2/COPYING",
        Ports: [new(6379, "Redis")],
        Environment: new Dictionary<string, string>(),
        ConnectionFormat: "localhost:{port}");

    public static readonly DevService RabbitMq = new(
        Id: "rabbitmq",
        Name: "RabbitMQ",
        Summary: "Message broker, with its management UI",
        Image: "rabbitmq:4-management",
        License: "Mozilla Public License 2.0",
        LicenseUrl: "https://www.mozilla.org/MPL/2.0/",
        Ports: [new(5672, "AMQP"), new(15672, "Management")],
        Environment: new Dictionary<string, string>
        {
            ["RABBITMQ_DEFAULT_USER"] = "boxcar",
            ["RABBITMQ_DEFAULT_PASS"] = DevServiceCompose.Password,
        },
        ConnectionFormat: "amqp://boxcar:{password}@localhost:{port}",
        Note: "The management UI signs in as boxcar with the same password.");

    /// <summary>The ports stay fixed: <c>UseDevelopmentStorage=true</c> means exactly these.</summary>
    public static readonly DevService Azurite = new(
        Id: "azurite",
        Name: "Azurite",
        Summary: "Azure Storage emulator: blobs, queues and tables",
        Image: "mcr.microsoft.com/azure-storage/azurite",
        License: "MIT",
        LicenseUrl: "https://github.com/Azure/Azurite/blob/main/LICENSE",
        Ports: [new(10000, "Blob"), new(10001, "Queue"), new(10002, "Table")],
        Environment: new Dictionary<string, string>(),
        ConnectionFormat: "UseDevelopmentStorage=true",
        FixedPorts: true,
        Note: "Its ports are fixed, because UseDevelopmentStorage=true expects 10000 to 10002.");

    public static IReadOnlyList<DevService> All { get; } = [PostgreSql, SqlServer, Redis, RabbitMq, Azurite];
}
