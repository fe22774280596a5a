/*
 * Builds and runs a generic host that can run as a Windows service, registers one shared instance
 * of each database context manager and each queue and note service, and starts the queue-consuming
 * worker as its only hosted service.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Worker.Shared.Entities;
using Worker.Shared.Extensions;
using Worker.Shared.Context;
using Worker.Shared.Services;


internal class Program
{
    private static void Main(string[] args)
    {
        IHost host = Host.CreateDefaultBuilder(args)
            .UseWindowsService()
            .ConfigureServices((context, services) =>
            {

                // Called inside ConfigureServices, so it runs once while the host is built and
                // before the worker reads Conexao.Conexoes.
                Conexao.CarregarVariaveis();

                services.AddSingleton<IDbContextManager<NfsWsDb>, DbContextManager<NfsWsDb>>();
                services.AddSingleton<IDbContextManager<NfsWsIlogDb>, DbContextManager<NfsWsIlogDb>>();
                services.AddSingleton<IDbContextManager<LwlDb>, DbContextManager<LwlDb>>();
                services.AddSingleton<IDbContextManager<ZalrarelDb>, DbContextManager<ZalrarelDb>>();
                services.AddSingleton<IDbContextManager<CntDb>, DbContextManager<CntDb>>();

                services.AddSingleton<LogZalrarelLwl>();
                services.AddSingleton<QueueSenderService>();
                services.AddSingleton<QueueReceiver>();
                services.AddSingleton<NfsWsService>();
                services.AddHostedService<WorkerConsumirFilaWs.Worker>();
            })
            .Build();

        // Blocks until the host stops.
        host.Run();
    }
}
