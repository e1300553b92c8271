using System.Reactive.Linq;
using BoxCar.App;
using BoxCar.App.ViewModels;
using BoxCar.Core;
using BoxCar.Core.Operations;
using BoxCar.Core.Secrets;
using BoxCar.Core.Services;

namespace BoxCar.Tests;

/// <summary>The desktop app's Services jobs through its view models and ServiceOperations, over the real engine.</summary>
public sealed class AppServicesTests : IDisposable
{
    private readonly AppServices _services = new();
    private readonly string _id = Guid.NewGuid().ToString("N")[..8];
    private readonly int _port = Random.Shared.Next(20000, 30000);
    private static readonly DevService Rabbit = DevServiceCatalog.RabbitMq;

    public void Dispose()
    {
        var file = Path.Combine(AppPaths.ServicesDir, Rabbit.Id, "compose.yaml");
        if (File.Exists(file)) EngineCli.Docker("compose", "-f", file, "down", "-t", "0");
        EngineCli.RemoveLabelled($"boxcar.test={_id}");
        _services.Dispose();
    }

    private static async Task<string> Eventually(Func<string?> probe)
    {
        for (var i = 0; i < 100; i++, await Task.Delay(50))
            if (probe() is { Length: > 0 } found) return found;
        throw new TimeoutException("the card never showed it");
    }

    [EngineFact]
    public async Task Start_writes_the_compose_file_brings_the_service_up_on_its_edited_ports_shows_the_connection_and_locks_the_ports()
    {
        // No registry serves the image: a busybox that keeps running stands in under its name.
        EngineCli.Docker("create", "--name", $"src-{_id}", "-l", $"boxcar.test={_id}", "local/busybox:1");
        EngineCli.Docker("commit", "-c", "CMD [\"sleep\", \"600\"]", $"src-{_id}", Rabbit.Image);
        var row = new ServicesViewModel(_services).Rows.Single(r => r.Service == Rabbit);
        row.Ports[0].HostPort = _port.ToString();

        await row.StartCommand.Execute();
        Assert.Equal("", row.Error);
        Assert.Contains($"\"{_port}:5672\"", File.ReadAllText(Path.Combine(AppPaths.ServicesDir, Rabbit.Id, "compose.yaml")));

        await _services.Store.ReconcileAsync();
        var connection = await Eventually(() => row.Connection);
        var password = await _services.Secrets.GetAsync(ServiceOperations.SecretKey(Rabbit));
        Assert.Equal(($"amqp://boxcar:{password}@localhost:{_port}", "running"), (connection, row.StatusText));
        // The engine read the ports at creation: the field now refuses input.
        Assert.False(row.Ports[0].CanEdit);
    }

    [EngineFact]
    public async Task A_host_port_another_container_publishes_is_refused_before_compose_runs()
    {
        EngineCli.Docker("run", "-d", "--name", $"holder-{_id}", "-l", $"boxcar.test={_id}", "-p", $"{_port}:80", "local/busybox:1", "sleep", "600");
        await _services.Store.ReconcileAsync();
        var root = Directory.CreateTempSubdirectory("boxcar-services-").FullName;
        var vm = new ServicesViewModel(_services, new ServiceOperations(new FileSecretStore(Path.Combine(root, "secrets.json")), root));
        var row = vm.Rows.Single(r => r.Service == DevServiceCatalog.Redis);
        row.Ports[0].HostPort = _port.ToString();

        await row.StartCommand.Execute();
        Assert.Equal($"Port {_port} is already published by holder-{_id}. Choose another port, or stop that container first.", row.Error);
        Assert.Empty(Directory.GetFileSystemEntries(root, "*.yaml", SearchOption.AllDirectories));
    }
}
