/*
 * Polls each configured database about once a second for notes with status EM_FILA at stage
 * EXPORTACAO_LOTE_GUIAS. It marks each note EXPORTANDO, reloads it and publishes it to that base's
 * processar_xml queue. If publishing fails or the reload returns null, it writes a log row and
 * puts the status back to EM_FILA. Errors are caught per base, so one failing database does not
 * stop the others or the loop. Both contexts are taken from the managers on each pass and disposed
 * when it ends.
 */
using Worker.Shared.Entities;
using Worker.Shared.Model;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Worker.Shared.Services;
using Worker.Shared.Context;
using Worker.Shared.Extensions;

namespace WorkerEnviarFilaProcessar
{
    public class Worker : BackgroundService
    {
        private readonly ILogger<Worker> _logger;
        private readonly IServiceScopeFactory _serviceScopeFactory;
        private readonly IDbContextManager<NfsWsIlogDb> _dbContextManagerIlog;
        private readonly IDbContextManager<NfsWsDb> _dbContextManagerNfs;
        private readonly NfsWsService _nfsWsService;
        private readonly QueueSenderService _queueSender;

        public Worker(
            ILogger<Worker> logger,
            IServiceScopeFactory scopeFactory,
            IDbContextManager<NfsWsDb> dbContextManagerNfs,
            IDbContextManager<NfsWsIlogDb> dbContextManagerIlog,
            NfsWsService nfsWsService,
            QueueSenderService queueSender)
        {
            _logger = logger;
            _serviceScopeFactory = scopeFactory;
            _dbContextManagerNfs = dbContextManagerNfs;
            _dbContextManagerIlog = dbContextManagerIlog;
            _nfsWsService = nfsWsService;
            _queueSender = queueSender;
        }

        /// <summary>
        /// Bases are handled one after another in each pass. When the host stops, Task.Delay throws
        /// on the cancelled token and that ends the method.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("Processo 1: Inserção de Notas na Fila [processarXML] - Iniciando...");

            while (!stoppingToken.IsCancellationRequested)
            {
                foreach (var (nomeBase, conexao) in Conexao.Conexoes)
                {
                    _logger.LogInformation("Processando base: {base}", nomeBase);

                    try
                    {
                        await InserirNotasNaFila(conexao, nomeBase, stoppingToken);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Erro ao processar base {base}.", nomeBase);
                    }
                }

                // Intervalo entre verificações de fila
                await Task.Delay(1000, stoppingToken);
            }
        }

        /// <summary>
        /// Both contexts use the same connection string for the base. The finally block disposes
        /// them whether the query and publishing succeed or throw.
        /// </summary>
        private async Task InserirNotasNaFila(DadosConexao conexao, string nomeBase, CancellationToken stoppingToken)
        {
            _logger.LogInformation("Buscando registros da tabela nfs_ws com status EM_FILA na base {base}: {time}", nomeBase, DateTimeOffset.Now);

            using var scope = _serviceScopeFactory.CreateScope();

            var contextNfs = _dbContextManagerNfs.GetDbContext(nomeBase, conexao.ConnectionString);
            var contextIlog = _dbContextManagerIlog.GetDbContext(nomeBase, conexao.ConnectionString);
            try
            {
                // Filtering on both status and stage means a note already set to EXPORTANDO no
                // longer matches, so a note published in one pass is not read again in the next.
                var notas = await contextNfs.NfsWs.Where(x => x.NfsStatus == "EM_FILA" && x.NfsWsEtapaProcesso == "EXPORTACAO_LOTE_GUIAS")
                                                  .ToListAsync(stoppingToken);

                _logger.LogInformation("Base {base} - Encontradas {count} notas para processar.", nomeBase, notas.Count);

                foreach (var nota in notas)
                {
                    // The status changes before publishing and goes back to EM_FILA if publishing
                    // fails, so the next pass picks the note again. A false result skips the note
                    // without any log entry.
                    var statusAtualizado = await _nfsWsService.AtualizarStatusFila(contextNfs, contextIlog, nota.NfsId, "EXPORTANDO");

                    if (statusAtualizado)
                    {
                        // The queue gets this reloaded note, not the instance read by the earlier
                        // query.
                        var notaAtualizada = await _nfsWsService.ObterNotaAtualizada(contextNfs, nota.NfsId);

                        if (notaAtualizada != null)
                        {
                            try
                            {
                                // Any exception thrown while sending is caught below. The loop
                                // then goes on with the next note.
                                _queueSender.EnviarParaFila(nomeBase, "processar_xml", notaAtualizada);
                                _logger.LogInformation("Nota {id} enviada para a fila [processar_xml] na base {base}.", nota.NfsId, nomeBase);
                            }
                            catch (Exception ex)
                            {
                                _logger.LogError(ex, "Erro ao enviar nota ID {id} para fila [processar_xml] na base {base}.", nota.NfsId, nomeBase);
                                // If writing the log row or restoring the status throws, the outer
                                // catch takes over and the remaining notes of this base wait for
                                // the next pass.
                                await _nfsWsService.InserirNfsWsIlog(contextIlog, nota.NfsId, "Erro ao enviar para fila [processarXML]: " + ex.Message, "Worker");
                                await _nfsWsService.AtualizarStatusFila(contextNfs, contextIlog, nota.NfsId, "EM_FILA");
                            }
                        }
                        else
                        {
                            // A null reload follows the same route as a failed send: a log row,
                            // then the status goes back to EM_FILA.
                            _logger.LogError("Erro ao recarregar nota ID {id} na base {base}.", nota.NfsId, nomeBase);
                            await _nfsWsService.InserirNfsWsIlog(contextIlog, nota.NfsId, "Erro ao recarregar nota para envio à fila [processar_xml].", "Worker");
                            await _nfsWsService.AtualizarStatusFila(contextNfs, contextIlog, nota.NfsId, "EM_FILA");
                        }
                    }
                }
            }
            catch (Exception exGeral)
            {
                // Covers the query, including cancellation while it runs, and failures in the
                // recovery calls. The error is logged, and the method returns normally to the base
                // loop.
                _logger.LogError(exGeral, "Falha ao processar notas na base {base}.", nomeBase);
            }
            finally
            {
                await contextNfs.DisposeAsync();
                await contextIlog.DisposeAsync();
            }
        }
    }
}
