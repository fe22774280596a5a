using Microsoft.EntityFrameworkCore;
using Worker.Shared.Entities;

namespace Worker.Shared.Context
{
    public class ZalrarelDb: DbContext
    {
        /// <summary>
        /// Maps only zalrarel. Its ZalrarelId values are what lwl rows store.
        /// </summary>
        public ZalrarelDb(DbContextOptions<ZalrarelDb> options) : base(options) { }

        public DbSet<Zalrarel> Zalrarel { get; set; }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<Zalrarel>().ToTable("zalrarel");

            modelBuilder.Entity<Zalrarel>(entity => {
                entity.HasKey(e => new { e.ZalrarelId });
            });
        }
    }
}
