/*
 * Maps the Cnt entity to table cnt for Entity Framework Core, with one DbSet and a primary key
 * made of two columns.
 */
using Microsoft.EntityFrameworkCore;
using Worker.Shared.Entities;

namespace Worker.Shared.Context
{
    public class CntDb : DbContext
    {
        public CntDb(DbContextOptions<CntDb> options) : base(options) { }

        public DbSet<Cnt> Cnts { get; set; }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Because the key has two parts, Find on Cnts needs both values, given in the order
            // Tipo then Serie as declared below.
            modelBuilder.Entity<Cnt>().ToTable("cnt");

            modelBuilder.Entity<Cnt>(entity => {
                entity.HasKey(e => new { e.Tipo, e.Serie }); // Definindo Tipo e Serie como chave primária
            });
        }
    }
}
