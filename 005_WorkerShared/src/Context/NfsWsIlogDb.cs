/*
 * Maps NfsWsIlog to table nfs_ws_ilog keyed by NfsWsIlogId. It is a separate context from NfsWsDb,
 * so saving through one does not save changes tracked by the other.
 */
using Microsoft.EntityFrameworkCore;
using Worker.Shared.Entities;

namespace Worker.Shared.Context;

public class NfsWsIlogDb : DbContext
{
    public NfsWsIlogDb(DbContextOptions<NfsWsIlogDb> options) : base(options) { }

    public DbSet<NfsWsIlog> NfsWsIlog { get; set; }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<NfsWsIlog>().ToTable("nfs_ws_ilog");

        modelBuilder.Entity<NfsWsIlog>(entity => {
            entity.HasKey(e => new { e.NfsWsIlogId });
        });
    }
}
