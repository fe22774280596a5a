/*
 * Maps Lwl to table lwl with LwlId as its only key column; no other entity is mapped here, so the
 * zalrarel rows it refers to are reached through ZalrarelDb.
 */
using Microsoft.EntityFrameworkCore;
using Worker.Shared.Entities;

namespace Worker.Shared.Context;

public class LwlDb : DbContext
{
    public LwlDb(DbContextOptions<LwlDb> options) : base(options) { }

    public DbSet<Lwl> Lwls { get; set; }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Lwl>().ToTable("lwl");

        modelBuilder.Entity<Lwl>(entity => {
            entity.HasKey(e => new { e.LwlId });
        });
    }
}
