/*
 * Runs a polling loop that takes notes from the enviar_xml_ws queue, posts each note's XML to its
 * web service URL and passes a summary on to the processar_retorno_xml queue. For each message it
 * looks up the client's connection string in Conexao.Conexoes and gets one context per database
 * for that client. It then moves the note through the ENVIO_WS and COMUNIC_WS statuses with
 * NfsWsService and records an exchange log id from LogZalrarelLwl. Failures set both the note and
 * its parent (nfsWsIdPai) to ERRO_XML or ERRO_EWS and write an entry through the Ilog context. The
 * contexts are disposed after every message.
 */
using Worker.Shared.Entities;
using Worker.Shared.Model;
using Worker.Shared.Services;
using Worker.Shared.Context;
using Microsoft.EntityFrameworkCore;
using Worker.Shared.Extensions;

namespace WorkerConsumirFilaWs
{
    /// <summary>
    /// Registered as the host's background service; all its dependencies are singletons, resolved
    /// once when it is created.
    /// </summary>
    public class Worker : BackgroundService
    {
        private readonly ILogger<Worker> _logger;
        private readonly NfsWsService _nfsWsService;
        private readonly QueueSenderService _queueSender;
        private readonly QueueReceiver _queueReceiver;
        private readonly LogZalrarelLwl _logZalrarelLwl;
        /// <summary>
        /// One manager per database; each message asks all five for a context using the same client
        /// id and connection string.
        /// </summary>
        private readonly IDbContextManager<NfsWsDb> _dbContextManagerNfs;
        private readonly IDbContextManager<NfsWsIlogDb> _dbContextManagerIlog;
        private readonly IDbContextManager<CntDb> _dbContextManagerCnt;
        private readonly IDbContextManager<ZalrarelDb> _dbContextManagerZalrarel;
        private readonly IDbContextManager<LwlDb> _dbContextManagerLwl;


        public Worker(
            ILogger<Worker> logger,
            NfsWsService nfsWsService,
            QueueSenderService queueSender,
            QueueReceiver queueReceiver,
            LogZalrarelLwl logZalrarelLwl,
            IDbContextManager<NfsWsDb> dbContextManagerNfs,
            IDbContextManager<NfsWsIlogDb> dbContextManagerIlog,
            IDbContextManager<CntDb> dbContextManagerCnt,
            IDbContextManager<ZalrarelDb> dbContextManagerZalrarel,
            IDbContextManager<LwlDb> dbContextManagerLwl)
        {
            _logger = logger;
            _nfsWsService = nfsWsService;
            _queueSender = queueSender;
            _queueReceiver = queueReceiver;
            _logZalrarelLwl = logZalrarelLwl;
            _dbContextManagerNfs = dbContextManagerNfs;
            _dbContextManagerIlog = dbContextManagerIlog;
            _dbContextManagerCnt = dbContextManagerCnt;
            _dbContextManagerZalrarel = dbContextManagerZalrarel;
            _dbContextManagerLwl = dbContextManagerLwl;
        }

        // Worker Principal, starta a execução
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("Processo 3: Envio de Notas ao WebService - Iniciando...");

            // The inner method drains the queue and returns when it is empty or a client is
            // unknown; this loop then waits one second and polls again until the host stops.
            while (!stoppingToken.IsCancellationRequested)
            {
                await ConsumirNotasFilaEnviarWs(stoppingToken);
                // The delay throws when the token is cancelled, which ends ExecuteAsync.
                await Task.Delay(1000, stoppingToken);
            }
        }

        // Consome a Fila de envio para o WebService
        private async Task ConsumirNotasFilaEnviarWs(CancellationToken stoppingToken)
        {
            // Handles one message per pass; the token is checked only between messages, so a
            // message already in progress is not interrupted by it.
            while (!stoppingToken.IsCancellationRequested)
            {
                _logger.LogInformation("Buscando registros da fila [enviar_xml_ws]: {time}", DateTimeOffset.Now);

                // Pega o ClienteID do Body da Mensagem
                var message = _queueReceiver.ReceberDaFila<NfsWsEnvio>("enviar_xml_ws");

                // An empty queue ends this pass and returns control to the outer one-second wait.
                if (message == null || message.Body == null)
                {
                    _logger.LogInformation("Nenhum registro encontrado na fila [enviar_xml_ws]");
                    return;
                }

                var clienteId = message.Body.ClienteId;
                var nota = message.Body.Dados;

                // An unknown client id ends the whole pass, not just this message, so later
                // messages wait for the next poll.
                if (!Conexao.Conexoes.TryGetValue(clienteId, out var conexao))
                {
                    _logger.LogError("ClienteId {clienteId} não encontrado nas conexões configuradas.", clienteId);
                    return;
                }

                // The contexts are obtained before the try and disposed in its finally, so they
                // are released when a message completes, fails or hits a continue.
                var contextNfs = _dbContextManagerNfs.GetDbContext(clienteId, conexao.ConnectionString);
                var contextIlog = _dbContextManagerIlog.GetDbContext(clienteId, conexao.ConnectionString);
                var contextCnt = _dbContextManagerCnt.GetDbContext(clienteId, conexao.ConnectionString);
                var contextZalrarel = _dbContextManagerZalrarel.GetDbContext(clienteId, conexao.ConnectionString);
                var contextLwl = _dbContextManagerLwl.GetDbContext(clienteId, conexao.ConnectionString);

                try
                {
                    var url = nota.nfsWsUrlEnvioLote;

                    // A missing URL is treated as an XML error: the note and its parent are both
                    // set to ERRO_XML, and the loop moves to the next message without any HTTP
                    // call.
                    if (string.IsNullOrEmpty(url))
                    {
                        var erro = $"URL de envio do WebService está vazia para a nota ID: {nota.nfsNfsId}.";
                        _logger.LogError(erro);
                        await _nfsWsService.InserirNfsWsIlog(contextIlog, nota.nfsNfsId, erro, "Worker");
                        await _nfsWsService.AtualizarStatusFila(contextNfs, contextIlog, nota.nfsNfsId, "ERRO_XML");
                        await _nfsWsService.AtualizarStatusFila(contextNfs, contextIlog, nota.nfsWsIdPai, "ERRO_XML");
                        continue;
                    }

                    // The note is marked ENVIO_WS before sending; if the status update returns
                    // false, the note is skipped and nothing is posted.
                    var atualizado = await _nfsWsService.AtualizarStatusFila(contextNfs, contextIlog, nota.nfsNfsId, "ENVIO_WS");
                    if (!atualizado) continue;

                    // A new HttpClient is created and disposed for every message, and the XML is
                    // sent as UTF-8 text/xml.
                    using var client = new HttpClient();
                    using var content = new StringContent(nota.nfsXml, System.Text.Encoding.UTF8, "text/xml");

                    // No cancellation token is passed, so a slow web service call is not cut short
                    // when the host stops.
                    var response = await client.PostAsync(url, content);

                    // Lê o RETORNO do WebService
                    var responseString = await response.Content.ReadAsStringAsync();

                    //Trata quando o retorno for diferente de OK e não tiver retorno do WebService
                    if (!response.IsSuccessStatusCode && string.IsNullOrEmpty(responseString))
                    {
                        // Only a failing status with an empty body counts as a request error here;
                        // a failing status that has a body, for example a 500 with text, continues
                        // below and is logged and queued like a normal reply.
                        var erro = $"Erro na requisição: {(int)response.StatusCode} - {response.ReasonPhrase}";
                        _logger.LogError(erro);
                        await _nfsWsService.InserirNfsWsIlog(contextIlog, nota.nfsNfsId, erro, "Worker");
                        await _nfsWsService.AtualizarStatusFila(contextNfs, contextIlog, nota.nfsNfsId, "ERRO_EWS");
                        await _nfsWsService.AtualizarStatusFila(contextNfs, contextIlog, nota.nfsWsIdPai, "ERRO_EWS");
                        continue;
                    }

                    // The sent XML and the received reply are logged as one exchange flagged "S";
                    // the returned id links the note to that log and is carried in the retorno
                    // message.
                    var lwlId = _logZalrarelLwl.GerarLogs(
                        contextLwl,
                        contextZalrarel,
                        contextCnt,
                        "WEBSERVICE LOTEGUIAS - ENVIO",
                        nota.nfsXml, // Enviado
                        "WEBSERVICE LOTEGUIAS - RETORNO",
                        responseString, // Recebido
                        url,
                        "Worker - WSDLLoteGuias",
                        "", // Parâmetros
                        "S");   // Sucesso
                    
                    // COMUNIC_WS is set after the log is written; a false result here or from
                    // AtualizarLwlId skips the note, so no retorno message is queued for it.
                    atualizado = await _nfsWsService.AtualizarStatusFila(contextNfs, contextIlog, nota.nfsNfsId, "COMUNIC_WS");
                    if (!atualizado) continue;

                    var atualizaLwlId = await _nfsWsService.AtualizarLwlId(contextNfs, contextIlog, nota.nfsNfsId, lwlId);
                    if (!atualizaLwlId) continue;

                    // Carries the note identifiers, guide type and log id to the next stage, with
                    // the last field sent empty.
                    var notaRetorno = new NfsWsRetorno(
                        nota.nfsNfsId,
                        nota.nfsNumero,
                        nota.nfsTipo,
                        nota.nfsSerie,
                        nota.nfsWsTipoGuia,
                        lwlId,
                        ""
                    );
                    // A queue failure is caught here, so it is logged once and the note and its
                    // parent become ERRO_EWS, while the log id already saved on the note is kept.
                    try
                    {
                        _queueSender.EnviarParaFila(clienteId, "processar_retorno_xml", notaRetorno);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Erro ao enviar nota ID {id} para fila de processar_retorno.", nota.nfsNfsId);
                        await _nfsWsService.InserirNfsWsIlog(contextIlog, nota.nfsNfsId, "Erro ao enviar para fila processar_retorno. Erro: " + ex.Message, "Worker");
                        await _nfsWsService.AtualizarStatusFila(contextNfs, contextIlog, nota.nfsNfsId, "ERRO_EWS");
                        await _nfsWsService.AtualizarStatusFila(contextNfs, contextIlog, nota.nfsWsIdPai, "ERRO_EWS");
                    }
                    
                }
                catch (Exception ex)
                {
                    // Any other exception, such as from the HTTP call or a status update, marks
                    // the note and its parent ERRO_EWS with the source "WebService", and the loop
                    // continues with the next message.
                    var erro = $"Erro ao enviar nota ID: {nota.nfsNfsId} ao WebService. Erro: {ex.Message}";
                    _logger.LogError(ex, erro);
                    await _nfsWsService.InserirNfsWsIlog(contextIlog, nota.nfsNfsId, erro, "WebService");
                    await _nfsWsService.AtualizarStatusFila(contextNfs, contextIlog, nota.nfsNfsId, "ERRO_EWS");
                    await _nfsWsService.AtualizarStatusFila(contextNfs, contextIlog, nota.nfsWsIdPai, "ERRO_EWS");
                }
                finally
                {
                    // Garante que o contexto seja fechado mesmo se ocorrer exceção
                    await contextNfs.DisposeAsync();
                    // Disposal runs in this order after every message; the next pass requests a
                    // new set of contexts from the managers.
                    await contextIlog.DisposeAsync();
                    await contextCnt.DisposeAsync();
                    await contextZalrarel.DisposeAsync();
                    await contextLwl.DisposeAsync();
                }
            }
        }

    }
}
