/*
 * Builds a host that can run as a Windows service, registers the database context managers, queue
 * receiver and services as singletons, and starts Worker as the background service.
 */
using Microsoft.Extensions.Configuration;
using Worker.Shared;
using Worker.Shared.Context;
using Worker.Shared.Entities;
using Worker.Shared.Extensions;
using Worker.Shared.Services;

IHost host = Host.CreateDefaultBuilder(args)
    .UseWindowsService()
    .ConfigureServices((context, services) =>
    {
        Conexao.CarregarVariaveis();
        services.AddSingleton<IDbContextManager<NfsWsDb>, DbContextManager<NfsWsDb>>();
        services.AddSingleton<IDbContextManager<NfsWsIlogDb>, DbContextManager<NfsWsIlogDb>>();
        services.AddSingleton<LogZalrarelLwl>();
        services.AddSingleton<QueueReceiver>();
        services.AddSingleton<NfsWsService>();
        services.AddSingleton<FatureExecService>();
        services.AddHostedService<WorkerProcessarRetornoWs.Worker>();
    })
    .Build();

// Blocks until the host shuts down, such as when the Windows service is stopped.
host.Run();
