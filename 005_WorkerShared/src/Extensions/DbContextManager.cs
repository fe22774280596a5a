/*
 * Creates a new SQL Server DbContext of the requested type on each call, built directly from the
 * given connection string rather than resolved from the DI container's registrations.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Worker.Shared.Context;
using Microsoft.Data.SqlClient;
using Worker.Shared;

namespace Worker.Shared.Extensions
{
    public class DbContextManager<TContext> : IDbContextManager<TContext> where TContext : DbContext
    {
        private readonly IServiceProvider _serviceProvider;

        public DbContextManager(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public TContext GetDbContext(string nomeBase, string connectionString)
        {
            var optionsBuilder = new DbContextOptionsBuilder<TContext>();
            optionsBuilder.UseSqlServer(connectionString);
            // Activator needs TContext to have a public constructor accepting the options object,
            // or CreateInstance throws; each call returns a new context that the caller must
            // dispose.
            return (TContext)Activator.CreateInstance(typeof(TContext), optionsBuilder.Options)!;
        }
    }

}
