/*
 * Describes one row of table nfs_ws_ilog; NfsWsIlogDb uses NfsWsIlogId as the key, and every
 * string starts empty.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Worker.Shared.Entities;

public class NfsWsIlog
{
    [Column("nfs_ws_ilog_id")]
    public int NfsWsIlogId { get; set; }

    /// <summary>
    /// NfsWsIlogDb maps no relation, so nothing in the model ties this value to an existing nfs_ws
    /// row.
    /// </summary>
    [Column("nfs_ws_ilog_nfs_ws_id")]
    public int NfsWsIlogNfsWsId { get; set; }

    /// <summary>
    /// Not nullable, so a value left unset is written as DateTime.MinValue.
    /// </summary>
    [Column("nfs_ws_ilog_data_cadastro")]
    public DateTime NfsWsIlogDataCadastro { get; set; }

    [Column("nfs_ws_ilog_texto")]
    public string NfsWsIlogTexto { get; set; } = string.Empty;

    [Column("nfs_ws_ilog_numero_guia")]
    public string NfsWsIlogNumeroGuia { get; set; } = string.Empty;

    [Column("nfs_ws_ilog_numero_lote")]
    public string NfsWsIlogNumeroLote { get; set; } = string.Empty;

    [Column("nfs_ws_ilog_origem")]
    public string NfsWsIlogOrigem { get; set; } = string.Empty;

    [Column("nfs_ws_ilog_cod_glosa")]
    public string NfsWsIlogCodGlosa { get; set; } = string.Empty;

    [Column("nfs_ws_ilog_motivo_glosa")]
    public string NfsWsIlogMotivoGlosa { get; set; } = string.Empty;

    [Column("nfs_ws_ilog_numero_protocolo")]
    public string NfsWsIlogNumeroProtocolo { get; set; } = string.Empty;
}
