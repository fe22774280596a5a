using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Worker.Shared.@interface;
using Worker.Shared.Context;
using Worker.Shared.Entities;

namespace Worker.Shared.Services
{
    /// <summary>
    /// Writes request/response logs: two ZALRAREL rows hold the content, then one LWL row links them.
    /// Ids come from the CNT counter table.
    /// </summary>
    public class LogZalrarelLwl : ILogZalrarelLwl
    {
        private readonly IServiceScopeFactory _serviceScopeFactory;
        private readonly ILogger<LogZalrarelLwl> _logger;


        public LogZalrarelLwl(ILogger<LogZalrarelLwl> logger, IServiceScopeFactory serviceScopeFactory)
        {
            _logger = logger;
            _serviceScopeFactory = serviceScopeFactory;
        }

        /// <summary>
        /// Returns the new LWL id, or 0 when either ZALRAREL insert or the LWL insert fails. No
        /// transaction wraps the three inserts, so ZALRAREL rows already saved stay.
        /// </summary>
        public int GerarLogs(LwlDb lwlDb, ZalrarelDb zalrarelDb, CntDb cntDb, string descricaoEnvio, string conteudoEnvio, string descricaoRetorno, string conteudoRetorno, string url, string nomeMetodo, string mensagem, string status)
        {
            int zalrarelEnvioId = GerarZalrarel(zalrarelDb, cntDb, descricaoEnvio, conteudoEnvio);
            int zalrarelRetornoId = GerarZalrarel(zalrarelDb, cntDb, descricaoRetorno, conteudoRetorno);

            // GerarZalrarel returns 0 on failure, so both ids must be positive before linking.
            if (zalrarelEnvioId > 0 && zalrarelRetornoId > 0)
            {
                return GerarLwl(lwlDb, cntDb, url, nomeMetodo, zalrarelEnvioId, zalrarelRetornoId, mensagem, status);
            }
            return 0;
        }



        // GERA A LWL COM OS IDS DAS ZALRAREL JÁ CRIADOS
        public int GerarLwl(LwlDb lwlDb, CntDb cntDb, string url, string nomeMetodo, int zalrarelIdEnvio, int zalrarelIdRetorno, string mensagem, string status)
        {
            int novoId = GerarProximoId(cntDb, "LWL", 0);
            // 0 means the counter failed, and no row is written with it.
            if (novoId == 0) return 0;
            DateTime dataHoraEnvio = DateTime.Now;
            try
            {
                int rows = lwlDb.Database.ExecuteSqlRaw(
                    @"
                    INSERT INTO LWL
                    (LWL_ID, LWL_DTHR, LWL_USR_LOGIN, LWL_GR_SES_ID, LWL_URL, LWL_METHOD, 
                        LWL_ZALRAREL_ID_ENVIO, LWL_ZALRAREL_ID_RETORNO)
                    VALUES
                    (@novoId, @dataHora, 'ALNORA', -1, @url, @nomeMetodo, 
                        @zalrarelIdEnvio, @zalrarelIdRetorno)",
                        new SqlParameter("@novoId", novoId),
                        new SqlParameter("@dataHora", dataHoraEnvio),
                        new SqlParameter("@url", url),
                        new SqlParameter("@nomeMetodo", nomeMetodo),
                        new SqlParameter("@zalrarelIdEnvio", zalrarelIdEnvio),
                        new SqlParameter("@zalrarelIdRetorno", zalrarelIdRetorno)
                );

                // The generated id is returned only when a row was actually inserted.
                return rows > 0 ? novoId : 0;
            }
            catch (Exception ex)
            {
                _logger.LogError("Erro ao inserir em LWL: " + ex.Message);
                return 0;
            }
        }

        // INSERE A ZALRAREL E RETORNA O ID DA ZALRAREL
        public int GerarZalrarel(ZalrarelDb zalrarelDb, CntDb cntDb, string descricao, string conteudo)
        {
            try
            {
                // The counter step is saved before the ZALRAREL row, so a failed insert still uses up
                // that number.
                int novoId = GerarProximoId(cntDb, "ZALRAREL", 0);
                if (novoId == 0) return 0;

                var zalrarel = new Zalrarel
                {
                    ZalrarelId = novoId,
                    ZalrarelDescricao = descricao,
                    ZalrarelXml = conteudo
                };
                zalrarelDb.Zalrarel.Add(zalrarel);
                zalrarelDb.SaveChanges();

                return novoId;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Erro ao inserir em ZALRAREL: " + ex.Message);
                return 0;
            }
        }

        // PEGA O ULTIMO CNT_NUM DA TABELA CNT E ADICIONA MAIS 1
        public int GerarProximoId(CntDb cntDb, string cntTipo, int cntSerie)
        {
            try
            {
                int maiorNumero = cntDb.Cnts
                    .Where(c => c.Tipo == cntTipo && c.Serie == cntSerie)
                    .Max(c => (int?)c.Numero) ?? 0;

                int novoNumero = maiorNumero + 1;

                // An existing row is incremented by the database itself in one statement, so callers
                // running at the same time each get their own number.
                var cntExistente = cntDb.Cnts
                    .FirstOrDefault(c => c.Tipo == cntTipo && c.Serie == cntSerie);

                if (cntExistente != null)
                {
                    novoNumero = cntDb.Database.SqlQueryRaw<int>(
                        "UPDATE cnt SET CNT_NUM = ISNULL(CNT_NUM, 0) + 1 OUTPUT INSERTED.CNT_NUM AS Value WHERE CNT_TIPO = {0} AND CNT_SERIE = {1}",
                        cntTipo, cntSerie).AsEnumerable().Single();
                }
                else
                {
                    cntDb.Cnts.Add(new Cnt
                    {
                        Tipo = cntTipo,
                        Serie = (short)cntSerie,
                        Numero = novoNumero
                    });
                }

                // Persisted before the number is handed out, so the next call sees it.
                cntDb.SaveChanges();
                return novoNumero;
            }
            catch (Exception ex)
            {
                _logger.LogError($"Erro ao gerar próximo ID para tipo {cntTipo} e série {cntSerie}: {ex.Message}");
                return 0;
            }
        }
    }
}
