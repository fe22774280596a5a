using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace Worker.Shared.Entities
{
    /// <summary>
    /// ZalrarelId is marked as key here, and ZalrarelDb also sets it.
    /// </summary>
    public class Zalrarel
    {
        [Key]
        [Column("ZALRAREL_ID")]
        public int ZalrarelId { get; set; }

        [Column("ZALRAREL_DESCRICAO")]
        public string ZalrarelDescricao { get; set; }

        [Column("ZALRAREL_XML")]
        public string ZalrarelXml { get; set; }
    }
}
