/*
 * Maps NfsWsLog to table nfs_ws_log keyed by NfsWsLogId; like the other contexts here, it gets its
 * connection only from the options passed to its constructor.
 */
using Microsoft.EntityFrameworkCore;
using Worker.Shared.Entities;

namespace Worker.Shared.Context;

public class NfsWsLogDb : DbContext
{
    public NfsWsLogDb(DbContextOptions<NfsWsLogDb> options) : base(options) { }

    public DbSet<NfsWsLog> NfsWsLog { get; set; }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<NfsWsLog>().ToTable("nfs_ws_log");

        modelBuilder.Entity<NfsWsLog>(entity => {
            entity.HasKey(e => new { e.NfsWsLogId });
        });
    }
}
