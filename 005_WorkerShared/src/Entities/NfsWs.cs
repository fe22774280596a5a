/*
 * Describes one row of table nfs_ws, where several properties are named differently from their
 * columns, such as NfsId for nfs_ws_id; NfsWsDb sets NfsId as the key.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Worker.Shared.Entities
{
    public class NfsWs
    {
        [Column("nfs_ws_id")]
        public int NfsId { get; set; }

        [Column("nfs_ws_nfs_numero")]
        public int NfsNumero { get; set; }

        /// <summary>
        /// Every string property here starts as an empty string, so a new instance holds no nulls
        /// in them until they are assigned.
        /// </summary>
        [Column("nfs_ws_nfs_tipo")]
        public string NfsTipo { get; set; } = string.Empty;

        [Column("nfs_ws_nfs_serie")]
        public string NfsSerie { get; set; } = string.Empty;

        [Column("nfs_ws_status")]
        public string NfsStatus { get; set; } = string.Empty;

        /// <summary>
        /// Nullable, so a row may carry no date here; the same holds for NfsWsDataExecSolicStatus.
        /// </summary>
        [Column("nfs_ws_data_alteracao")]
        public DateTime? NfsDataAlteracao { get; set; }

        [Column("nfs_ws_xml")]
        public string NfsXml { get; set; } = string.Empty;

        [Column("nfs_ws_comunicar_convenio")]
        public string NfsComunicarConvenio { get; set; } = string.Empty;

        /// <summary>
        /// A nullable int; NfsWsDb maps no relation for it, so nothing in this model checks it
        /// against another row.
        /// </summary>
        [Column("nfs_ws_id_pai")]
        public int? NfsWsIdPai { get; set; }

        [Column("nfs_ws_tipo_guia")]
        public string NfsWsTipoGuia { get; set; } = string.Empty;

        [Column("nfs_ws_url_envio_lote")]
        public string NfsWsUrlEnvioLote { get; set; } = string.Empty;

        [Column("nfs_ws_url_solic_stat_protoc")]
        public string NfsWsUrlSolicStatProtocolo { get; set; } = string.Empty;

        [Column("nfs_ws_etapa_processo")]
        public string NfsWsEtapaProcesso { get; set; } = string.Empty;

        [Column("nfs_ws_data_exec_solic_status")]
        public DateTime? NfsWsDataExecSolicStatus { get; set; }
    }
}
