/*
 * Identifies a note on the return side together with its LWL log row id and guide type;
 * ExecutarFatureAsyncRet passes these fields to fature.exe.
 */
namespace Worker.Shared.Model
{
    public class NfsWsRetorno
    {
        public int nfsNfsId { get; set; }
        public int nfsNumero { get; set; }
        public string nfsTipo { get; set; }
        public string nfsSerie { get; set; }
        public string nfsWsTipoGuia { get; set; }
        public int nfsLwlId { get; set; }
        public string nfsErro { get; set; }
        public NfsWsRetorno(int NfsNfsId, int NfsNumero, string NfsTipo, string NfsSerie, string NfsWsTipoGuia, int NfsLwlId, string NfsErro)
        {
            nfsNfsId = NfsNfsId;
            nfsNumero = NfsNumero;
            nfsTipo = NfsTipo;
            nfsSerie = NfsSerie;
            nfsWsTipoGuia = NfsWsTipoGuia;
            nfsLwlId = NfsLwlId;
            nfsErro = NfsErro;
        }
    }
}
