/*
 * Data access for the nfs_ws queue table and its nfs_ws_ilog error log, using raw SQL for writes
 * and LINQ projections into NfsWsEnvio for reads. Both update methods stamp nfs_ws_data_alteracao
 * with local time; on failure they write the error into nfs_ws_ilog through InserirNfsWsIlog and
 * return false. InserirNfsWsIlog itself only prints to the console when it fails. Every method
 * takes its context from the caller, so connection lifetime and disposal stay with the caller.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.Data;
using System.Data.Common;
using Worker.Shared.Context;
using Worker.Shared.Entities;
using Worker.Shared.Model;

namespace Worker.Shared.Services
{
    public class NfsWsService
    {
        private readonly IServiceScopeFactory _serviceScopeFactory;
        private readonly LogZalrarelLwl _logZalrarelLwl;

        public NfsWsService(IServiceScopeFactory scopeFactory, LogZalrarelLwl logZalrarelLwl)
        {
            _serviceScopeFactory = scopeFactory;
            _logZalrarelLwl = logZalrarelLwl;
        }


        /// <summary>
        /// Works in two steps, each with its own catch: read the next id, then insert. A failure in
        /// either prints to the console and returns false.
        /// </summary>
        public async Task<bool> InserirNfsWsIlog(NfsWsIlogDb context, int id, string erro, string origem)
        {
            DateTime dataHoraGeracao = DateTime.Now;
            int nextId = 1;
            try
            {
                // This is the context's own connection; EF Core does not close a connection it did
                // not open, so it stays open for the insert below.
                var conn = context.Database.GetDbConnection();
                if (conn.State != System.Data.ConnectionState.Open)
                    await conn.OpenAsync();

                using (var cmd = conn.CreateCommand())
                {
                    // The next id is the current maximum plus one: an empty table gives ISNULL 0
                    // and id 1, and a maximum of 41 gives 42.
                    cmd.CommandText = "SELECT ISNULL(MAX(nfs_ws_ilog_id), 0) FROM nfs_ws_ilog";
                    nextId = Convert.ToInt32(await cmd.ExecuteScalarAsync()) + 1;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Erro ao buscar MAX ID da tabela nfs_ws_ilog: " + ex.Message);
                return false;
            }

            try
            {
                // ExecuteSqlRawAsync turns the {0} to {4} placeholders into DbParameters, so the
                // error and origin text go in as values and are not spliced into the SQL.
                await context.Database.ExecuteSqlRawAsync(
                    @"INSERT INTO nfs_ws_ilog
                        (nfs_ws_ilog_id,
                         nfs_ws_ilog_nfs_ws_id,
                         nfs_ws_ilog_texto,
                         nfs_ws_ilog_data_cadastro,
                         nfs_ws_ilog_origem)
                    VALUES ({0}, {1}, {2}, {3}, {4})",
                    nextId,
                    id,
                    erro,
                    dataHoraGeracao,
                    origem
                );
                Console.WriteLine($"LOG do registro = {id} inserido na tabela nfs_ws_ilog.");
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Erro ao inserir o log na tabela nfs_ws_ilog: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The status is trimmed inside the try, so a null status is handled like a database error.
        /// A null id matches no row, and a failure is logged under id 0 through GetValueOrDefault.
        /// </summary>
        public async Task<bool> AtualizarStatusFila(NfsWsDb context, NfsWsIlogDb ilogContext, int? id, string status)
        {
            var dateTime = DateTime.Now;
            try
            {
                await context.Database.ExecuteSqlRawAsync(@"UPDATE nfs_ws
                      SET nfs_ws_status = {0}, nfs_ws_data_alteracao = {1}
                      WHERE nfs_ws_id = {2}",
                      status.Trim(), dateTime, id
                );
                Console.WriteLine($"Status atualizado para {status} na tabela nfs_ws registro = {id}.");
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Erro ao atualizar o status: " + ex.Message);
                await InserirNfsWsIlog(ilogContext, id.GetValueOrDefault(), "Erro ao atualizar status: " + ex.Message, "Worker");
                return false;
            }
        }

        /// <summary>
        /// Same pattern as AtualizarStatusFila, writing the LWL log id onto the queue row instead
        /// of the status.
        /// </summary>
        public async Task<bool> AtualizarLwlId(NfsWsDb context, NfsWsIlogDb ilogContext, int id, int lwlId)
        {
            DateTime dataHora = DateTime.Now;
            try
            {
                await context.Database.ExecuteSqlRawAsync(@"UPDATE nfs_ws
                        SET nfs_ws_lwl_id = {0}, nfs_ws_data_alteracao = {1}
                        WHERE nfs_ws_id ={2}",
                        lwlId, dataHora, id
                    );
                Console.WriteLine($"LwlId atualizado para {lwlId} na tabela nfs_ws registro = {id}.");
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Erro ao atualizar o status: " + ex.Message);
                // Se a atualização na tabela nfs_ws falhar, tenta inserir na tabela de log
                await InserirNfsWsIlog(ilogContext, id, $"Erro ao atualizar LwlId para {lwlId}: {ex.Message}", "Worker");
                return false;
            }
        }



        /// <summary>
        /// Untracked query copied into NfsWsEnvio, so the context keeps no entity; returns null
        /// when no row has that NfsId.
        /// </summary>
        public async Task<NfsWsEnvio?> ObterNotaAtualizada(NfsWsDb context, int nfsNfsId)
        {
            return await context.NfsWs
                .AsNoTracking()
                .Where(n => n.NfsId == nfsNfsId)
                .Select(n => new NfsWsEnvio(n.NfsId, n.NfsNumero, n.NfsTipo.Trim(), n.NfsSerie.Trim(), n.NfsStatus.Trim(), n.NfsXml, n.NfsComunicarConvenio.Trim(), n.NfsWsUrlEnvioLote.Trim(), n.NfsWsIdPai, n.NfsWsTipoGuia.Trim()))
                .FirstOrDefaultAsync();
        }

        /// <summary>
        /// Returns the rows whose parent id equals nfsNfsId, in no set order, or an empty list when
        /// there are none.
        /// </summary>
        public async Task<List<NfsWsEnvio>> ObterNotasFilhas(NfsWsDb context, int nfsNfsId)
        {
            return await context.NfsWs
            .AsNoTracking()
            .Where(n => n.NfsWsIdPai == nfsNfsId)
            .Select(n => new NfsWsEnvio(n.NfsId, n.NfsNumero, n.NfsTipo.Trim(), n.NfsSerie.Trim(), n.NfsStatus.Trim(), n.NfsXml, n.NfsComunicarConvenio.Trim(), n.NfsWsUrlEnvioLote.Trim(), n.NfsWsIdPai, n.NfsWsTipoGuia.Trim()))
            .ToListAsync();
        }


    }


}
