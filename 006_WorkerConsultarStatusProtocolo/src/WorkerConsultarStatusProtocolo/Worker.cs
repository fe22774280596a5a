/*
 * Polls every configured database for notes due for a protocol-status request. For each note it
 * posts the stored XML to the note's own URL, logs the exchange, advances the note's status and
 * queues a message for the next processing step. ExecuteAsync walks Conexao.Conexoes and calls
 * ConsultarStatusProtocolo once per base, pausing one second between full passes. For each base
 * the method opens five contexts from the injected managers, shares them across every record and
 * disposes them at the end. Errors are caught per record and per base, so one bad note or database
 * does not stop the rest.
 */
using System.Text;
using Worker.Shared.Extensions;
using Worker.Shared.Services;
using Worker.Shared.Entities;
using Microsoft.EntityFrameworkCore;
using Worker.Shared.Context;
using Worker.Shared.Model;

namespace WorkerConsultarStatusProtocolo;
public class Worker : BackgroundService
{
    private readonly ILogger<Worker> _logger;
    private readonly IDbContextManager<NfsWsIlogDb> _dbContextManagerIlog;
    private readonly IDbContextManager<NfsWsDb> _dbContextManagerNfs;
    private readonly QueueSenderService _queueSender;
    private readonly NfsWsService _nfsWsService;
    private readonly IDbContextManager<CntDb> _dbContextManagerCnt;
    private readonly IDbContextManager<ZalrarelDb> _dbContextManagerZalrarel;
    private readonly IDbContextManager<LwlDb> _dbContextManagerLwl;
    private readonly LogZalrarelLwl _logZalrarelLwl;

    public Worker(ILogger<Worker> logger, IDbContextManager<NfsWsDb> dbContextManagerNfs, IDbContextManager<NfsWsIlogDb> dbContextManagerIlog, QueueSenderService queueSender, NfsWsService nfsWsService, IDbContextManager<CntDb> dbContextManagerCnt, IDbContextManager<ZalrarelDb> dbContextManagerZalrarel, IDbContextManager<LwlDb> dbContextManagerLwl, LogZalrarelLwl logZalrarelLwl)
    {
        _logger = logger;
        _dbContextManagerNfs = dbContextManagerNfs;
        _dbContextManagerIlog = dbContextManagerIlog;
        _queueSender = queueSender;
        _nfsWsService = nfsWsService;
        _dbContextManagerCnt = dbContextManagerCnt;
        _dbContextManagerZalrarel = dbContextManagerZalrarel;
        _dbContextManagerLwl = dbContextManagerLwl;
        _logZalrarelLwl = logZalrarelLwl;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Processo 5: Solicitação de Status de Protocolo - Iniciando...");

        // The token is checked only between passes; cancellable calls inside a pass end early by
        // throwing.
        while (!stoppingToken.IsCancellationRequested)
        {
            foreach (var (nomeBase, dadosConexao) in Conexao.Conexoes)
            {
                _logger.LogInformation("Processando base: {nomeBase}", nomeBase);
                try
                {
                    // Errors from one base are logged here, so the remaining bases in the same
                    // pass are still processed.
                    await ConsultarStatusProtocolo(dadosConexao, nomeBase, stoppingToken);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Erro ao processar base {nomeBase}.", nomeBase);
                }
            }
            // On a cancelled token this throws OperationCanceledException, which ends ExecuteAsync
            // and lets the service stop without waiting for another check.
            await Task.Delay(1000, stoppingToken);
        }
    }

    private async Task ConsultarStatusProtocolo(DadosConexao dadosConexao, string nomeBase, CancellationToken stoppingToken)
    {
        // All five contexts share the same base name and connection string; the finally block
        // below disposes them even when the query or a record fails.
        NfsWsDb contextNfs = _dbContextManagerNfs.GetDbContext(nomeBase, dadosConexao.ConnectionString);
        NfsWsIlogDb contextIlog = _dbContextManagerIlog.GetDbContext(nomeBase, dadosConexao.ConnectionString);
        LwlDb contextLwl = _dbContextManagerLwl.GetDbContext(nomeBase, dadosConexao.ConnectionString);
        ZalrarelDb contextZalrarel = _dbContextManagerZalrarel.GetDbContext(nomeBase, dadosConexao.ConnectionString);
        CntDb contextCnt = _dbContextManagerCnt.GetDbContext(nomeBase, dadosConexao.ConnectionString);

        try
        {
            // A record is due when it is EM_FILA or PENDENTE, at stage SOLIC_STATUS_PROTOCOLO, and
            // its scheduled request time is not in the future. For example, a time of 10:00 is
            // picked up by any pass at or after 10:00. The whole list is loaded before any record
            // is handled.
            var dados = await contextNfs.NfsWs.Where(x =>
                    (x.NfsStatus == "EM_FILA" || x.NfsStatus == "PENDENTE")
                    && x.NfsWsEtapaProcesso == "SOLIC_STATUS_PROTOCOLO"
                    && x.NfsWsDataExecSolicStatus <= DateTime.Now)
                .ToListAsync(stoppingToken);

            _logger.LogInformation("Busca registros com sucesso que comunicaram com o WS {resultado}", dados.Count);

            foreach (var registro in dados)
            {
                try
                {
                    // Records without a URL or XML are only written to the Ilog table and skipped;
                    // nothing here changes their status.
                    if (string.IsNullOrEmpty(registro.NfsWsUrlSolicStatProtocolo))
                    {
                        var mensagemErro = $"Registro em NFS_WS ID:{registro.NfsId} sem URL de Solicitação Status Protocolo.";
                        _logger.LogInformation(mensagemErro);
                        await _nfsWsService.InserirNfsWsIlog(contextIlog, registro.NfsId, mensagemErro, "Worker");
                        continue;
                    }

                    if (string.IsNullOrEmpty(registro.NfsXml))
                    {
                        var mensagemErro = $"Registro em NFS_WS ID:{registro.NfsId} sem XML montado.";
                        _logger.LogInformation(mensagemErro);
                        await _nfsWsService.InserirNfsWsIlog(contextIlog, registro.NfsId, mensagemErro, "Worker");
                        continue;
                    }

                    using (var client = new HttpClient())
                    {
                        using (var content = new StringContent(registro.NfsXml, Encoding.UTF8, "text/xml"))
                        {
                            // The XML is sent as the body with text/xml and UTF-8, and the reply
                            // body is read whatever the status code.
                            var response = await client.PostAsync(registro.NfsWsUrlSolicStatProtocolo, content);
                            string xmlRetorno = await response.Content.ReadAsStringAsync();

                            // Only a failed status with an empty body is treated as a request
                            // error. A failed status that still has a body, such as a 500 carrying
                            // an XML fault, falls through and is logged and queued like a normal
                            // reply.
                            if (!response.IsSuccessStatusCode && string.IsNullOrEmpty(xmlRetorno))
                            {
                                var mensagemErro = $"Erro na requisição: {(int)response.StatusCode} - {response.ReasonPhrase}";
                                _logger.LogError(mensagemErro);
                                await _nfsWsService.InserirNfsWsIlog(contextIlog, registro.NfsId, mensagemErro, "Worker");
                                await _nfsWsService.AtualizarStatusFila(contextNfs, contextIlog, registro.NfsId, "ERRO_EWS");
                                continue;
                            }

                            // Both request and reply XML are stored, and the returned id links
                            // this exchange to the note.
                            int idLwl = _logZalrarelLwl.GerarLogs(contextLwl, contextZalrarel, contextCnt, "WEBSERVICE LOTEGUIAS - SOLICITACAO STATUS PROTOCOLO", registro.NfsXml, "WEBSERVICE LOTEGUIAS - SITUACAO PROTOCOLO", xmlRetorno, registro.NfsWsUrlSolicStatProtocolo, "Worker - WSDLLoteGuias", "", "S");

                            var atualizaEstagioComunicado = await _nfsWsService.AtualizarStatusFila(contextNfs, contextIlog, registro.NfsId, "COMUNIC_WS");
                            // Each update returns false when it fails; the record is then skipped
                            // without queuing, so the next step never gets a note whose status or
                            // log link was not saved.
                            if (!atualizaEstagioComunicado) continue;

                            var acertaLwlNfsWs = await _nfsWsService.AtualizarLwlId(contextNfs, contextIlog, registro.NfsId, idLwl);
                            if (!acertaLwlNfsWs) continue;

                            // The message carries the note's keys and the log id, so its consumer
                            // can find the stored reply; the last argument is left empty.
                            var retorno = new NfsWsRetorno(registro.NfsId, registro.NfsNumero, registro.NfsTipo, registro.NfsSerie, registro.NfsWsTipoGuia, idLwl, "");
                            _queueSender.EnviarParaFila(nomeBase, "processar_retorno_solicitacao_status_protocolo", retorno);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception for one record, including a failed POST or read, is logged,
                    // written to Ilog with source WebService, and marks the record ERRO_EWS before
                    // the loop continues.
                    var erroMsg = $"Erro ao enviar nota ID: {registro.NfsId} ao WebService. Erro: {ex.Message}";
                    _logger.LogError(ex, erroMsg);
                    await _nfsWsService.InserirNfsWsIlog(contextIlog, registro.NfsId, erroMsg, "WebService");
                    await _nfsWsService.AtualizarStatusFila(contextNfs, contextIlog, registro.NfsId, "ERRO_EWS");
                }
            }
        }
        catch (Exception ex)
        {
            // Reached when the query fails or an exception escapes the per-record handler; the
            // base's remaining records are then skipped for this pass.
            _logger.LogError(ex, "Falha ao solicitar status protocolo {base}.", nomeBase);
        }
        finally
        {
            // Runs on both success and failure, releasing each of the five contexts obtained at
            // the start of the method.
            await contextIlog.DisposeAsync();
            await contextCnt.DisposeAsync();
            await contextLwl.DisposeAsync();
            await contextZalrarel.DisposeAsync();
            await contextNfs.DisposeAsync();
        }
    }
}
