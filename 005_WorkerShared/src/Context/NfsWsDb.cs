/*
 * Maps NfsWs to table nfs_ws, keyed by NfsId, whose column is nfs_ws_id; column names come from
 * the attributes on the entity, not from this context.
 */
using Microsoft.EntityFrameworkCore;
using Worker.Shared.Entities;

namespace Worker.Shared.Context;

public class NfsWsDb : DbContext
{
    public NfsWsDb(DbContextOptions<NfsWsDb> options) : base(options) { }

    public DbSet<NfsWs> NfsWs { get; set; }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<NfsWs>().ToTable("nfs_ws");

        modelBuilder.Entity<NfsWs>(entity => {
            entity.HasKey(e => new { e.NfsId });
        });
    }
}
