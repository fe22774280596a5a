/*
 * Describes one row of table lwl, mapping each property to its lower-case column by attribute;
 * LwlDb makes LwlId the key.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Worker.Shared.Entities;

public class Lwl
{
    [Column("lwl_id")]
    public int LwlId { get; set; }

    /// <summary>
    /// The value is stored as given; nothing here converts it between time zones.
    /// </summary>
    [Column("lwl_dthr")]
    public DateTime LwlDthr { get; set; }

    [Column("lwl_usr_login")]
    public string LwlUsrLogin { get; set; }

    [Column("lwl_gr_ses_id")]
    public int LwlGrSesId { get; set; }

    [Column("lwl_url")]
    public string LwlUrl { get; set; }

    [Column("lwl_method")]
    public string LwlMethod { get; set; }

    /// <summary>
    /// These two hold the ZalrarelId of the sent and the returned messages stored in zalrarel.
    /// </summary>
    [Column("lwl_zalrarel_id_envio")]
    public int LwlZalrarelIdEnvio { get; set; }

    [Column("lwl_zalrarel_id_retorno")]
    public int LwlZalrarelIdRetorno { get; set; }

    [Column("lwl_b2b_padrao")]
    public string LwlB2bPadrao { get; set; }

    [Column("lwl_msg")]
    public string LwlMsg { get; set; }

    [Column("lwl_versao")]
    public string LwlVersao { get; set; }

    /// <summary>
    /// The only string in this class given a default, so a new Lwl has an empty status rather than
    /// null until one is set.
    /// </summary>
    [Column("lwl_status")]
    public string LwlStatus { get; set; } = string.Empty;
}
