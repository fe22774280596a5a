/*
 * Contract for creating a DbContext of a fixed type from a name and connection string.
 */
using Microsoft.EntityFrameworkCore;
using System.Collections.Concurrent;

namespace Worker.Shared.Extensions
{
    public interface IDbContextManager<TContext> where TContext : DbContext
    {
        TContext GetDbContext(string nomeBase, string connectionString);
    }
}
