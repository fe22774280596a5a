/*
 * Runs a background loop that drains the "processar_xml" queue, finds each message's client
 * connection and runs the external execution step for the note it carries. It then rereads the
 * note's status: error and success statuses end the work, a note left at "EXPORTANDO" is set to
 * "ERRO_XML", and any other status sends child notes with nfsComunicarConvenio "S" to "COMUNIC_WS"
 * and the "enviar_xml_ws" queue. Notes are processed inline or as parallel tasks capped by a
 * semaphore, depending on configuration.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Hosting;
using Worker.Shared.Services;
using System;
using System.Threading.Tasks;
using System.Threading;
using Worker.Shared.Entities;
using Worker.Shared.Model;
using Worker.Shared;
using Worker.Shared.Extensions;
using Worker.Shared.Context;

namespace WorkerConsumirFilaProcessar
{
    public class Worker : BackgroundService
    {
        private readonly ILogger<Worker> _logger;
        private readonly QueueReceiver _queueReceiver;
        private readonly QueueSenderService _queueSender;
        /// <summary>
        /// Caps how many notes are processed at once in parallel mode; its count comes from
        /// MaxProcessosSimultaneos.
        /// </summary>
        private readonly SemaphoreSlim _semaphore;
        /// <summary>
        /// "M" processes each note inline before the next is read; any other value dispatches notes
        /// to background tasks.
        /// </summary>
        private readonly string _modoExecucao;
        private readonly FatureExecService _fatureExecService;
        private readonly NfsWsService _nfsWsService;
        private readonly IDbContextManager<NfsWsDb> _dbContextManagerNfs;
        private readonly IDbContextManager<NfsWsIlogDb> _dbContextManagerIlog;
        
        public Worker(ILogger<Worker> logger,
            QueueReceiver queueReceiver,
            QueueSenderService queueSender,
            FatureExecService fatureExecService,
            NfsWsService nfsWsService,
            IDbContextManager<NfsWsDb> dbContextManagerNfs,
            IDbContextManager<NfsWsIlogDb> dbContextManagerIlog)
        {
            _logger = logger;
            _queueReceiver = queueReceiver;
            _fatureExecService = fatureExecService;
            _nfsWsService = nfsWsService;
            _queueSender = queueSender;
            _dbContextManagerNfs = dbContextManagerNfs;
            _dbContextManagerIlog = dbContextManagerIlog;

            // A missing setting keeps the default of 1, and an unparsable one such as "abc" falls
            // back to 1, so at most one note runs at a time.
            int maxProcessos = 1;
            var valorMaxProcessos = GerenciadorConfiguracoes.AppSetting["WorkerLoteGuias:MaxProcessosSimultaneos"];
            if (valorMaxProcessos != null)
            {
                if (!int.TryParse(valorMaxProcessos, out maxProcessos))
                    maxProcessos = 1;
            }

            _semaphore = new SemaphoreSlim(maxProcessos);

            // With no ModoExecucao setting the worker runs in "M" mode.
            _modoExecucao = GerenciadorConfiguracoes.AppSetting["WorkerLoteGuias:ModoExecucao"] ?? "M";
        }

        /// <summary>
        /// Each pass drains the queue until it is empty or a message cannot be handled, then waits
        /// one second before polling again.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("Processo 2: Consumo da fila [processar] e execução do fature.exe - Iniciando...");

            while (!stoppingToken.IsCancellationRequested)
            {
                await ConsumirNotasFilaProcessar(stoppingToken);
                await Task.Delay(1000, stoppingToken);
            }
        }

        /// <summary>
        /// Returns when the queue gives no message or a message's client has no configured
        /// connection; only cancellation or these cases end the loop.
        /// </summary>
        private async Task ConsumirNotasFilaProcessar(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                _logger.LogInformation("Buscando registros da fila [processar_xml]: {time}", DateTimeOffset.Now);

                var mensagem = _queueReceiver.ReceberDaFila<NfsWsEnvio>("processar_xml");

                // A message with a null body is treated the same as an empty queue and ends this
                // drain pass.
                if (mensagem == null || mensagem.Body == null)
                {
                    _logger.LogInformation("Nenhum registro encontrado na fila [processar_xml]");
                    return;
                }

                var clienteId = mensagem.Body.ClienteId;
                var nota = mensagem.Body.Dados;

                // The client id in the message selects the connection string used for both
                // database contexts in ProcessarNota.
                if (!Conexao.Conexoes.TryGetValue(clienteId, out DadosConexao? conexao))
                {
                    _logger.LogError("ClienteId {clienteId} não encontrado nas conexões configuradas.", clienteId);
                    return;
                }

                if (_modoExecucao == "M")
                {
                    await ProcessarNota(clienteId, conexao, nota, stoppingToken);
                }
                else
                {
                    // Blocks the reading loop while the cap is reached; with a cap of 4, the fifth
                    // message waits here until one running note finishes.
                    await _semaphore.WaitAsync(stoppingToken);

                    // The task is not awaited, so the loop goes straight back to the queue while
                    // the note is processed.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await ProcessarNota(clienteId, conexao, nota, stoppingToken);
                        }
                        finally
                        {
                            // Released in finally so a failed note still frees its slot and later
                            // messages are not blocked.
                            _semaphore.Release();
                        }
                    }, stoppingToken);
                }
            }
        }

        /// <summary>
        /// Exceptions from any step are caught at the end and written to the log and the ilog
        /// table, so one bad note never stops the consumer loop.
        /// </summary>
        private async Task ProcessarNota(string clienteId, DadosConexao conexao, NfsWsEnvio nota, CancellationToken stoppingToken)
        {
            // Both managers receive the same client id and connection string.
            var contextNfs = _dbContextManagerNfs.GetDbContext(clienteId, conexao.ConnectionString);
            var contextIlog = _dbContextManagerIlog.GetDbContext(clienteId, conexao.ConnectionString);

            try
            {
                _logger.LogInformation($"Iniciando a exportação do XML da {nota.nfsNfsId} - Cliente: {clienteId}");

                // A false result is not an exception; it is logged and recorded by the else branch
                // below.
                if (await _fatureExecService.ExecutarFatureAsync(clienteId, contextIlog, nota))
                {
                    // The status is reread from the database because the execution step changes it
                    // outside this process.
                    var notaAtualizada = await _nfsWsService.ObterNotaAtualizada(contextNfs, nota.nfsNfsId);

                    // Error statuses and "SUCESSO" end processing without touching child notes.
                    if (notaAtualizada.nfsStatus == "ERROS_XML" || notaAtualizada.nfsStatus == "ERRO_XML" || notaAtualizada.nfsStatus == "ERRO_EXP")
                    {
                        _logger.LogError($"Nota ID: {notaAtualizada.nfsNfsId} - {notaAtualizada.nfsStatus}.");
                        return;
                    }
                    else if (notaAtualizada.nfsStatus == "SUCESSO")
                    {
                        _logger.LogInformation($"Nota ID: {notaAtualizada.nfsNfsId} processada com sucesso.");
                        return;
                    }
                    else if (notaAtualizada.nfsStatus == "EXPORTANDO")
                    {
                        // "EXPORTANDO" after the step returned means it did not finish the note,
                        // so the status is moved to "ERRO_XML".
                        _logger.LogInformation($"Nota ID: {notaAtualizada.nfsNfsId} não finalizada corretamente pelo FATURE.");
                        await _nfsWsService.AtualizarStatusFila(contextNfs, contextIlog, notaAtualizada.nfsNfsId, "ERRO_XML");
                        return;
                    }

                    // Only notes reaching this point, with a status other than the ones checked
                    // above, have their children sent on.
                    var notasFilhas = await _nfsWsService.ObterNotasFilhas(contextNfs, notaAtualizada.nfsNfsId);

                    foreach (var filha in notasFilhas)
                    {
                        if (filha.nfsComunicarConvenio == "S")
                        {
                            // A child whose status update returns false is skipped with no log
                            // entry.
                            var atualizouStatusWS = await _nfsWsService.AtualizarStatusFila(contextNfs, contextIlog, filha.nfsNfsId, "COMUNIC_WS");

                            if (atualizouStatusWS)
                            {
                                var notaWS = await _nfsWsService.ObterNotaAtualizada(contextNfs, filha.nfsNfsId);

                                if (notaWS != null)
                                {
                                    // The batch URL comes from the incoming message and is copied
                                    // onto the reloaded child before it is queued.
                                    notaWS.nfsWsUrlEnvioLote = nota.nfsWsUrlEnvioLote;

                                    try
                                    {
                                        // A send failure is logged and recorded, then the loop
                                        // continues with the next child.
                                        _queueSender.EnviarParaFila(clienteId, "enviar_xml_ws", notaWS);
                                    }
                                    catch (Exception ex)
                                    {
                                        var msg = $"Erro ao enviar nota ID: {filha.nfsNfsId} para fila [enviar_xml_ws].";
                                        _logger.LogError(ex, msg);
                                        await _nfsWsService.InserirNfsWsIlog(contextIlog, filha.nfsNfsId, msg, "Worker");
                                    }
                                }
                                else
                                {
                                    var msg = $"Erro ao recarregar nota ID: {filha.nfsNfsId} para envio ao WS.";
                                    _logger.LogError(msg);
                                    await _nfsWsService.InserirNfsWsIlog(contextIlog, filha.nfsNfsId, msg, "Worker");
                                }
                            }
                        }
                    }
                }
                else
                {
                    var msg = $"Erro ao executar o Fature.exe, nota ID: {nota.nfsNfsId}.";
                    _logger.LogError(msg);
                    await _nfsWsService.InserirNfsWsIlog(contextIlog, nota.nfsNfsId, msg, "Worker");
                }
            }
            catch (Exception ex)
            {
                // The exception text is kept in the ilog message so the cause is visible without
                // the application log.
                var msg = $"Erro ao processar nota ID: {nota.nfsNfsId}. Ex: {ex.Message}";
                _logger.LogError(ex, msg);
                await _nfsWsService.InserirNfsWsIlog(contextIlog, nota.nfsNfsId, msg, "Worker");
            }
        }
    }
}
