/*
 * Declares the operations that write zalrarel and lwl rows and draw ids from cnt, each one taking
 * the contexts it needs as arguments rather than holding them.
 */
using Worker.Shared.Context;
using Worker.Shared.Entities;

namespace Worker.Shared.@interface
{
    public interface ILogZalrarelLwl
    {
        /// <summary>
        /// Receives all three contexts, so a single call can touch zalrarel, lwl and cnt.
        /// </summary>
        int GerarLogs(LwlDb lwlDb, ZalrarelDb zalrarelDb, CntDb cntDb, string descricaoEnvio, string conteudoEnvio, 
                      string descricaoRetorno, string conteudoRetorno, string url, string nomeMetodo, 
                      string mensagem, string status);
        int GerarZalrarel(ZalrarelDb zalrarelDb, CntDb cntDb, string descricao, string conteudo);
        /// <summary>
        /// Takes a Tipo value and an int serie, the two parts of the Cnt key set in CntDb.
        /// </summary>
        int GerarProximoId(CntDb cntDb, string cntTipo, int cntSerie);

        /// <summary>
        /// zalrarelIdEnvio and zalrarelIdRetorno go to lwl_zalrarel_id_envio and lwl_zalrarel_id_retorno.
        /// </summary>
        int GerarLwl(LwlDb lwlDb, CntDb cntDb, string url, string nomeMetodo, int zalrarelIdEnvio, 
                     int zalrarelIdRetorno, string mensagem, string status);
    }
}
