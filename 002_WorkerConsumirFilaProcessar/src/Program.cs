/*
 * Builds a generic host that can run as a Windows service, registers the database context managers
 * and the queue, note and execution services as singletons, and starts the queue-consuming worker
 * as a hosted service; Run blocks until the host shuts down.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using WorkerConsumirFilaProcessar;
using Worker.Shared.Entities;
using Worker.Shared.Services;
using Worker.Shared.Extensions;
using Worker.Shared.Context;

class Program
{
    static void Main(string[] args)
    {
        IHost host = Host.CreateDefaultBuilder(args)
            .UseWindowsService()
            .ConfigureServices((context, services) =>
            {
                // Called inside ConfigureServices, before any registration, so it runs once while
                // the host is being built.
                Conexao.CarregarVariaveis();
                services.AddSingleton<IDbContextManager<NfsWsDb>, DbContextManager<NfsWsDb>>();
                services.AddSingleton<IDbContextManager<NfsWsIlogDb>, DbContextManager<NfsWsIlogDb>>();
                services.AddSingleton<LogZalrarelLwl>();
                services.AddSingleton<QueueSenderService>();
                services.AddSingleton<QueueReceiver>();
                services.AddSingleton<NfsWsService>();
                services.AddSingleton<FatureExecService>();
                services.AddHostedService<WorkerConsumirFilaProcessar.Worker>();
            })
            .Build();

        host.Run();
    }
}
