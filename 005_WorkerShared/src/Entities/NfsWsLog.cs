/*
 * Describes one row of table nfs_ws_log, keyed by NfsWsLogId in NfsWsLogDb; it holds the same id,
 * date and text fields as NfsWsIlog, plus NfsWsLogTipoGuia.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Worker.Shared.Entities;

public class NfsWsLog
{
    [Column("nfs_ws_log_id")]
    public int NfsWsLogId { get; set; }

    [Column("nfs_ws_log_nfs_ws_id")]
    public int NfsWsLogNfsWsId { get; set; }

    [Column("nfs_ws_log_data_cadastro")]
    public DateTime NfsWsLogDataCadastro { get; set; }

    [Column("nfs_ws_log_texto")]
    public string NfsWsLogTexto { get; set; } = string.Empty;

    [Column("nfs_ws_log_tipo_guia")]
    public string NfsWsLogTipoGuia { get; set; } = string.Empty;
}
