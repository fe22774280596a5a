/*
 * Builds a host that runs as a Windows service, loads the connection settings, registers the
 * shared database, note and queue services and the background worker as singletons, and then
 * blocks in Run until the host stops.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Worker.Shared.Context;
using Worker.Shared.Entities;
using Worker.Shared.Extensions;
using Worker.Shared.Model;
using Worker.Shared.Services;

internal class Program
{
    private static void Main(string[] args)
    {
        IHost host = Host.CreateDefaultBuilder(args)
            .UseWindowsService()
            .ConfigureServices((context, services) =>
            {
                // Runs while services are being configured inside Build, so whatever it loads is
                // in place before the worker starts.
                Conexao.CarregarVariaveis();
                services.AddSingleton<IDbContextManager<NfsWsDb>, DbContextManager<NfsWsDb>>();
                services.AddSingleton<IDbContextManager<NfsWsIlogDb>, DbContextManager<NfsWsIlogDb>>();
                services.AddSingleton<NfsWsService>();
                services.AddSingleton<QueueSenderService>();
                services.AddSingleton<LogZalrarelLwl>();
                services.AddHostedService<WorkerEnviarFilaProcessar.Worker>();
            })
            .Build();

        host.Run();
    }
}
