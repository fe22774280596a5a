/*
 * EF Core entity mapped to CNT columns: type and series both carry the Key attribute, and the
 * nullable number holds a counter value.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Worker.Shared.Entities
{
    public class Cnt
    {
        [Key]
        [Column("CNT_TIPO")]
        public string Tipo { get; set; } = string.Empty;

        [Key]
        [Column("CNT_SERIE")]
        public Int16 Serie { get; set; }

        [Column("CNT_NUM")]
        public int? Numero { get; set; }


    }
}
