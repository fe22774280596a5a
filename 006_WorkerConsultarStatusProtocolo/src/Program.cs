/*
 * Builds and runs a generic host that can run as a Windows service, registering one context
 * manager per database type, the shared services as singletons, and the status-protocol worker as
 * a hosted service.
 */
using Worker.Shared.Entities;
using Worker.Shared.Extensions;
using Worker.Shared.Services;
using Worker.Shared.Context;
using WorkerConsultarStatusProtocolo;
IHost host = Host.CreateDefaultBuilder(args)
    .UseWindowsService()
    .ConfigureServices(
        (context, services) =>
        {
            // This runs while services are configured, so it finishes before the host starts the
            // worker that reads Conexao.Conexoes.
            Conexao.CarregarVariaveis();
            services.AddSingleton<IDbContextManager<NfsWsDb>, DbContextManager<NfsWsDb>>();
            services.AddSingleton<IDbContextManager<NfsWsIlogDb>, DbContextManager<NfsWsIlogDb>>();
            services.AddSingleton<IDbContextManager<LwlDb>, DbContextManager<LwlDb>>();
            services.AddSingleton<IDbContextManager<ZalrarelDb>, DbContextManager<ZalrarelDb>>();
            services.AddSingleton<IDbContextManager<CntDb>, DbContextManager<CntDb>>();
            services.AddSingleton<NfsWsService>();
            services.AddSingleton<QueueSenderService>();
            services.AddSingleton<LogZalrarelLwl>();
            services.AddHostedService<WorkerConsultarStatusProtocolo.Worker>();
        }
    )
    .Build();
// Blocks until the host shuts down; stopping the service cancels the token given to the worker's
// ExecuteAsync.
host.Run();
