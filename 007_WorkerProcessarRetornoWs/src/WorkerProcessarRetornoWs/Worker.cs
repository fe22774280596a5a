/*
 * Polls the "processar_retorno_xml" queue for note return messages and passes each one, with the
 * client's database contexts, to the Fature execution service. ExecuteAsync drains the queue
 * through ConsumirNotasFilaRetorno, then pauses one second before the next pass. Each message is
 * matched to a client connection and processed either inline or as a background task capped by a
 * semaphore, depending on the configured mode. Failures are written to the log table, and
 * exceptions also set the note's queue status to an error.
 */
using Microsoft.Extensions.Hosting;
using System;
using System.Collections.Concurrent;
using Worker.Shared;
using Worker.Shared.Context;
using Worker.Shared.Entities;
using Worker.Shared.Extensions;
using Worker.Shared.Model;
using Worker.Shared.Services;

namespace WorkerProcessarRetornoWs
{
    public class Worker : BackgroundService
    {
        private readonly ILogger<Worker> _logger;
        private readonly QueueReceiver _queueReceiver;
        private readonly NfsWsService _nfsWsService;

        private readonly string _modoExecucao;
        /// <summary>
        /// Caps how many background ProcessarNotaRetorno tasks run at once when the mode is not
        /// "M"; all tasks share it.
        /// </summary>
        private readonly SemaphoreSlim _semaphore;
        private readonly FatureExecService _fatureExecService;
        private readonly IDbContextManager<NfsWsDb> _dbContextManagerNfs;
        private readonly IDbContextManager<NfsWsIlogDb> _dbContextManagerIlog;

        public Worker(
            ILogger<Worker> logger,
            QueueReceiver queueReceiver,
            NfsWsService nfsWsService,
            FatureExecService fatureExecService,
            IDbContextManager<NfsWsDb> dbContextManagerNfs,
            IDbContextManager<NfsWsIlogDb> dbContextManagerIlog)
        {
            _logger = logger;
            _queueReceiver = queueReceiver;

            // A missing or non-numeric setting falls back to 1; for example, "4" lets up to four
            // notes be processed at once in the concurrent mode.
            int maxProcessos = int.TryParse(GerenciadorConfiguracoes.AppSetting["WorkerLoteGuias:MaxProcessosSimultaneos"], out var max) ? max : 1;
            _semaphore = new SemaphoreSlim(maxProcessos);
            // Only the exact value "M" selects sequential processing; any other value, such as
            // "P", takes the semaphore-capped path.
            _modoExecucao = GerenciadorConfiguracoes.AppSetting["WorkerLoteGuias:ModoExecucao"] ?? "M";
            _nfsWsService = nfsWsService;
            _fatureExecService = fatureExecService;
            _dbContextManagerNfs = dbContextManagerNfs;
            _dbContextManagerIlog = dbContextManagerIlog;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("Processo 4: Processamento de Retorno do WebService - Iniciando...");

            while (!stoppingToken.IsCancellationRequested)
            {
                // Returns once the queue is empty or a client is unknown, and the delay then
                // spaces out polls; on cancellation Task.Delay throws, which ends the loop.
                await ConsumirNotasFilaRetorno(stoppingToken);
                await Task.Delay(1000, stoppingToken);
            }
        }

        private async Task ConsumirNotasFilaRetorno(CancellationToken stoppingToken)
        {
            const string fila = "processar_retorno_xml";
            while (!stoppingToken.IsCancellationRequested)
            {
                _logger.LogInformation($"Buscando registros da fila [{fila}]: {{time}}", DateTimeOffset.Now);
                var queueMessage = _queueReceiver.ReceberDaFila<NfsWsRetorno>(fila);

                // An empty queue ends this pass instead of spinning, so the caller's one-second
                // delay applies.
                if (queueMessage == null || queueMessage.Body == null)
                {
                    _logger.LogInformation($"Nenhum registros encontrado na fila [{fila}]");
                    return;
                }

                var clienteId = queueMessage.Body.ClienteId;
                var nota = queueMessage.Body.Dados;

                // An unknown client ends the whole pass, not just this message.
                if (!Conexao.Conexoes.TryGetValue(clienteId, out var conexao))
                {
                    _logger.LogError("ClienteId {clienteId} não encontrado nas conexões configuradas.", clienteId);
                    return;
                }

                if (_modoExecucao == "M")
                {
                    await ProcessarNotaRetorno(clienteId, conexao, nota, stoppingToken);
                }
                else
                {
                    // Holds back receipt of the next message until a slot frees up, so at most
                    // maxProcessos notes run at once.
                    await _semaphore.WaitAsync(stoppingToken);

                    // Not awaited: the loop moves on to the next message while this one runs.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await ProcessarNotaRetorno(clienteId, conexao, nota, stoppingToken);
                        }
                        finally
                        {
                            // Releasing in finally frees the slot even when processing throws.
                            _semaphore.Release();
                        }
                    }, stoppingToken);
                }
            }
        }

        private async Task ProcessarNotaRetorno(string clienteId, DadosConexao conexao, NfsWsRetorno nota, CancellationToken stoppingToken)
        {
            // Both contexts are built from the same client connection string.
            var contextNfs = _dbContextManagerNfs.GetDbContext(clienteId, conexao.ConnectionString);
            var contextIlog = _dbContextManagerIlog.GetDbContext(clienteId, conexao.ConnectionString);

            try
            {
                _logger.LogInformation($"Iniciando a leitura do retorno da {nota.nfsNfsId} - Início: {DateTimeOffset.Now}");

                var resultado = await _fatureExecService.ExecutarFatureAsyncRet(clienteId, contextIlog, nota, "EXPORTACAO_LOTE_GUIAS");
                
                _logger.LogInformation($"Finalizado a leitura do retorno da {nota.nfsNfsId} - Fim: {DateTimeOffset.Now}");

                // A false result is only logged and recorded; unlike the exception path below, the
                // note's queue status is left as it is.
                if (!resultado)
                {
                    var mensagem = $"Erro ao executar o Fature.exe (Retorno). Nota ID: {nota.nfsNfsId}.";
                    _logger.LogError(mensagem);
                    await _nfsWsService.InserirNfsWsIlog(contextIlog, nota.nfsNfsId, mensagem, "Worker");
                }
            }
            catch (Exception ex)
            {
                var mensagem = $"Erro ao executar retorno Fature.exe para nota ID: {nota.nfsNfsId}. Ex: {ex.Message}";
                _logger.LogError(ex, mensagem);
                await _nfsWsService.InserirNfsWsIlog(contextIlog, nota.nfsNfsId, mensagem, "Worker"); 
                await _nfsWsService.AtualizarStatusFila(contextNfs, contextIlog, nota.nfsNfsId, "ERRO_RWS");
            }
        }
    }
}
