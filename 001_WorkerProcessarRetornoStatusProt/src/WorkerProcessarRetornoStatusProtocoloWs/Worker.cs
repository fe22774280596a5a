/*
 * Runs a background loop that drains the queue processar_retorno_solicitacao_status_protocolo and
 * pauses one second whenever the queue is empty or a message names an unknown client. Each
 * message's ClienteId selects a connection from Conexao.Conexoes, and its Dados go to
 * ProcessarNotaRetorno. That method gets both database contexts for that connection and calls
 * FatureExecService.ExecutarFatureAsyncRet with the tag SOLIC_STATUS_PROTOCOLO. Failures are
 * logged and recorded through NfsWsService, and a thrown exception also calls AtualizarStatusFila
 * with ERRO_RWS. In mode M messages are handled one at a time; otherwise up to
 * MaxProcessosSimultaneos run at once, gated by a shared semaphore.
 */
using Worker.Shared;
using Worker.Shared.Context;
using Worker.Shared.Entities;
using Worker.Shared.Extensions;
using Worker.Shared.Model;
using Worker.Shared.Services;
using static Worker.Shared.Services.QueueReceiver;

namespace WorkerProcessarRetornoStatusProtocoloWs
{
    public class Worker : BackgroundService
    {
        private readonly ILogger<Worker> _logger;
        private readonly QueueReceiver _queueReceiver;
        private readonly NfsWsService _nfsWsService;
        private readonly string _modoExecucao;
        /// <summary>
        /// Caps concurrent ProcessarNotaRetorno runs outside mode M; a permit is taken before each
        /// task starts and returned in its finally block.
        /// </summary>
        private readonly SemaphoreSlim _semaphore;
        private readonly FatureExecService _fatureExecService;
        private readonly IDbContextManager<NfsWsDb> _dbContextManagerNfs;
        private readonly IDbContextManager<NfsWsIlogDb> _dbContextManagerIlog;

        public Worker(ILogger<Worker> logger, QueueReceiver queueReceiver, NfsWsService nfsWsService, FatureExecService fatureExecService
            , IDbContextManager<NfsWsDb> dbContextManagerNfs, IDbContextManager<NfsWsIlogDb> dbContextManagerIlog)
        {
            _logger = logger;
            _queueReceiver = queueReceiver;
            // Falls back to 1 when the setting is missing or not an integer, so "abc" gives 1; in
            // non-M mode a second received message then waits for the first task to finish.
            int maxProcessos = int.TryParse(GerenciadorConfiguracoes.AppSetting["WorkerLoteGuias:MaxProcessosSimultaneos"], out int valor) ? valor : 1;
            _semaphore = new SemaphoreSlim(maxProcessos);
            // Any value other than "M" selects concurrent mode; a missing setting defaults to M.
            _modoExecucao = GerenciadorConfiguracoes.AppSetting["WorkerLoteGuias:ModoExecucao"] ?? "M";
            _nfsWsService = nfsWsService;
            _fatureExecService = fatureExecService;
            _dbContextManagerNfs = dbContextManagerNfs;
            _dbContextManagerIlog = dbContextManagerIlog;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("Processo 6: Processamento de Retorno Solicitação Status Protocolo do WebService - Iniciando...");

            while (!stoppingToken.IsCancellationRequested)
            {
                // Returns when the queue is empty or a client is unknown, and the one-second delay
                // then throttles polling; cancellation makes Task.Delay throw, which ends the
                // loop.
                await ConsumirStatusProtocoloFilaRetorno(stoppingToken);
                await Task.Delay(1000, stoppingToken);
            }
        }

        private async Task ConsumirStatusProtocoloFilaRetorno(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                _logger.LogInformation("Buscando registros de Solicitação de Status Protocolo da fila [processar_retorno_solicitacao_status_protocolo]: {time}", DateTimeOffset.Now);

                var mensagem = _queueReceiver.ReceberDaFila<NfsWsRetorno>("processar_retorno_solicitacao_status_protocolo");

                if (mensagem == null || mensagem.Body == null)
                {
                    _logger.LogInformation("Nenhum registros encontrado na fila [processar_retorno_solicitacao_status_protocolo]");
                    return;
                }

                var clienteId = mensagem.Body.ClienteId;
                var dados = mensagem.Body.Dados;

                // A message whose client has no configured connection ends this pass without being
                // processed.
                if (!Conexao.Conexoes.TryGetValue(clienteId, out DadosConexao? conexao))
                {
                    _logger.LogError("ClienteId {clienteId} não encontrado nas conexões configuradas.", clienteId);
                    return;
                }

                if (_modoExecucao == "M")
                {
                    await ProcessarNotaRetorno(clienteId, conexao, dados, stoppingToken);
                    // Processing already finished inline, so the next message is read at once with
                    // no delay.
                    continue;
                }

                // Waiting before the task starts is what bounds concurrency: with 3 permits, a
                // fourth message blocks here until one running task releases.
                await _semaphore.WaitAsync(stoppingToken);
                // The task is not awaited, so the loop goes on to read the next message while it
                // runs.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await ProcessarNotaRetorno(clienteId, conexao, dados, stoppingToken);
                    }
                    finally
                    {
                        // Releasing in finally frees the permit even when the run throws.
                        _semaphore.Release();
                    }
                }, stoppingToken);
            }

        }

        /// <summary>
        /// Both contexts are requested with the same client ID and connection string.
        /// </summary>
        private async Task ProcessarNotaRetorno(string clienteId, DadosConexao conexao, NfsWsRetorno dadosRetornados, CancellationToken stoppingToken)
        {
            var contextNfs = _dbContextManagerNfs.GetDbContext(clienteId, conexao.ConnectionString);
            var contextIlog = _dbContextManagerIlog.GetDbContext(clienteId, conexao.ConnectionString);

            try
            {
                _logger.LogInformation($"Iniciando a leitura do retorno da Solicitação do Status do Protocolo da {dadosRetornados.nfsNfsId} - Início: {DateTimeOffset.Now}");

                bool resultadoFatureRet = await _fatureExecService.ExecutarFatureAsyncRet(clienteId, contextIlog, dadosRetornados, "SOLIC_STATUS_PROTOCOLO");

                _logger.LogInformation($"Finalizado a leitura do retorno da Solicitação do Status do Protocolo da  {dadosRetornados.nfsNfsId} - Fim: {DateTimeOffset.Now}");

                // A false result only logs and records the error; unlike the exception path, the
                // queue status is not changed.
                if (!resultadoFatureRet)
                {
                    var mensagemErro = $"Erro ao executar o Fature.exe (Retorno). Nota ID: {dadosRetornados.nfsNfsId}.";
                    _logger.LogError(mensagemErro);

                    await _nfsWsService.InserirNfsWsIlog(contextIlog, dadosRetornados.nfsNfsId, mensagemErro, "Worker");
                }
            }
            catch (Exception ex)
            {
                var mensagemErro = $"Erro ao executar retorno Fature.exe para nota ID: {dadosRetornados.nfsNfsId}. Ex: {ex.Message}";
                _logger.LogError(ex, mensagemErro);

                await _nfsWsService.InserirNfsWsIlog(contextIlog, dadosRetornados.nfsNfsId, mensagemErro, "Worker");
                // The item is marked ERRO_RWS only when an exception was thrown.
                await _nfsWsService.AtualizarStatusFila(contextNfs, contextIlog, dadosRetornados.nfsNfsId, "ERRO_RWS");
            }
        }
    }
}
