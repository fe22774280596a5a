/*
 * Builds a host that can run as a Windows service. Inside ConfigureServices it first calls
 * Conexao.CarregarVariaveis. It then registers both database context managers and the log, queue
 * and service classes as singletons, and adds Worker as the hosted service that does the
 * processing.
 */
using Microsoft.Extensions.Configuration.UserSecrets;
using Worker.Shared.Context;
using Worker.Shared.Entities;
using Worker.Shared.Extensions;
using Worker.Shared.Services;
using WorkerProcessarRetornoStatusProtocoloWs;
internal class Program
{
    static void Main(string[] args)
    {
        var host = Host.CreateDefaultBuilder(args)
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
                   services.AddHostedService<WorkerProcessarRetornoStatusProtocoloWs.Worker>();
               })
               .Build();

        // Blocks until the host shuts down.
        host.Run();
    }
}
