using Microsoft.EntityFrameworkCore;

namespace Worker.Shared.Extensions
{
    /// <summary>
    /// Builds a context on demand from a connection string. The caller owns and disposes it.
    /// </summary>
    public interface IDbContextManager<TContext> where TContext : DbContext
    {
        TContext GetDbContext(string nomeBase, string connectionString);
    }

}
