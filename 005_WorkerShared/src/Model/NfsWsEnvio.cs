/*
 * Carries one queued nfs_ws row on its way out: note id, number, type, series, status, XML, the
 * convenio flag, batch URL, optional parent id and guide type. NfsWsService fills it from the
 * NfsWs table with trimmed text fields, and FatureExecService turns its id, type, series, number
 * and convenio flag into fature.exe arguments.
 */
namespace Worker.Shared.Model
{
    public class NfsWsEnvio
    {
        public int nfsNfsId { get; set; }
        public int nfsNumero { get; set; }
        public string nfsTipo { get; set; }
        public string nfsSerie { get; set; }
        public string nfsStatus { get; set; }
        public string nfsXml { get; set; }
        public string nfsComunicarConvenio { get; set; }
        public string nfsWsUrlEnvioLote { get; set; }

        public int? nfsWsIdPai { get; set; }
        public string nfsWsTipoGuia { get; set; }
        /// <summary>
        /// EF Core Select projections call this positional constructor, so its parameter order must
        /// match those call sites.
        /// </summary>
        public NfsWsEnvio(int NfsNfsId, int NfsNumero, string NfsTipo, string NfsSerie, string NfsStatus, string NfsXml, string NfsComunicarConvenio, string NfsWsUrlEnvioLote, int? NfsWsIdPai, string NfsWsTipoGuia)
        {
            nfsNfsId = NfsNfsId;
            nfsNumero = NfsNumero;
            nfsTipo = NfsTipo;
            nfsSerie = NfsSerie;
            nfsStatus = NfsStatus;
            nfsXml = NfsXml;
            nfsComunicarConvenio = NfsComunicarConvenio;
            nfsWsUrlEnvioLote = NfsWsUrlEnvioLote;
            nfsWsIdPai = NfsWsIdPai;
            nfsWsTipoGuia = NfsWsTipoGuia;
        }
    }
}
