using BoxCar.Core.Models;
using BoxCar.Core.Operations;
using BoxCar.Core.Secrets;
using BoxCar.Core.Services;
using YamlDotNet.Serialization;

namespace BoxCar.Tests;

public class DevServiceTests
{
    static ServiceOperations Operations()
    {
        var root = Directory.CreateTempSubdirectory("boxcar-services-").FullName;
        return new ServiceOperations(new FileSecretStore(Path.Combine(root, "secrets.json")), root);
    }

    [Fact]
    public async Task Prepared_compose_file_names_its_project_maps_ports_and_passes_password_and_eula()
    {
        var sql = DevServiceCatalog.SqlServer;
        var prepared = await Operations().PrepareAsync(sql, new Dictionary<int, int> { [1433] = 14330 }, eulaAccepted: true);

        var yaml = new Deserializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(prepared.ComposeFile));
        var service = (Dictionary<object, object>)((Dictionary<object, object>)yaml["services"])[sql.Id];
        var environment = (Dictionary<object, object>)service["environment"];
        Assert.Equal(sql.Project, yaml["name"]);
        Assert.Equal(sql.Image, service["image"]);
        Assert.Equal(["14330:1433"], (List<object>)service["ports"]);
        Assert.Equal("${BOXCAR_SERVICE_PASSWORD}", environment["MSSQL_SA_PASSWORD"]);
        Assert.Equal("Y", environment["ACCEPT_EULA"]);
        Assert.Equal(24, prepared.Environment["BOXCAR_SERVICE_PASSWORD"].Length);
        // The container compose creates under the file's own project name is the service's.
        Assert.True(sql.Owns(new ContainerInfo
        {
            Id = "1", Name = "n", Image = sql.Image,
            Labels = new Dictionary<string, string>
            {
                ["com.docker.compose.project"] = (string)yaml["name"],
                ["com.docker.compose.service"] = sql.Id,
            },
        }));

        // With the web UI, it runs beside the service on its own host port.
        var pg = DevServiceCatalog.PostgreSql;
        var withAdmin = new Deserializer().Deserialize<Dictionary<string, object>>(
            DevServiceCompose.Build(pg, new Dictionary<int, int>(), false, 5051));
        var admin = (Dictionary<object, object>)((Dictionary<object, object>)withAdmin["services"])[pg.AdminService];
        Assert.Equal(["5051:80"], (List<object>)admin["ports"]);
    }

    [Fact]
    public async Task Host_port_out_of_range_is_refused_with_a_sentence()
    {
        var ex = await Assert.ThrowsAsync<OperationException>(() => Operations().PrepareAsync(
            DevServiceCatalog.PostgreSql, new Dictionary<int, int> { [5432] = 70000 }, eulaAccepted: false));
        Assert.Equal("Port 70000 is invalid. Ports run from 1 to 65535.", ex.Message);
    }
}
