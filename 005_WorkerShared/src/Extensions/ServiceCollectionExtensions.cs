/*
 * Registers a DbContext factory for one context type, choosing the EF Core provider from a
 * database-type string. Next to the factory it adds a singleton DbContextConfig that records the
 * name, database type, connection string and context type.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Oracle.EntityFrameworkCore.Infrastructure;

namespace Worker.Shared.Extensions
{
    public static class ServiceCollectionExtensions
    {

        public static IServiceCollection AddCustomDbContext<TContext>(this IServiceCollection services, string nomeBase, string tipoBanco, string connectionString) where TContext : DbContext
        {
            // Singleton lifetime applies to the options and the factory, so the factory can be
            // injected into singletons; each CreateDbContext call still returns a new context.
            services.AddDbContextFactory<TContext>(options =>
            {
                // Matching is exact and case-sensitive: "sqlserver" falls to the default and
                // throws when the options are first built, not at registration.
                switch (tipoBanco)
                {
                    case "SqlServer":
                        options.UseSqlServer(connectionString);
                        break;
                    case "Oracle":
                        options.UseOracle(connectionString);
                        break;
                    case "SapHana":
                        options.UseSAPHANA(connectionString);
                        break;
                    default:
                        throw new Exception($"Database {tipoBanco} não suportado.");

                }
                options.EnableSensitiveDataLogging(true);
            }, ServiceLifetime.Singleton);

            // Registrar o DbContextConfig como singleton para manter o nome, tipo e connection string
            services.AddSingleton(new DbContextConfig
            {
                Nome = nomeBase,
                TipoBanco = tipoBanco,
                ConnectionString = connectionString,
                ContextType = typeof(TContext)
            });

            return services;
        }
    }

    /// <summary>
    /// Each AddCustomDbContext call adds another singleton of this same type, so a single
    /// DbContextConfig resolves to the last one registered.
    /// </summary>
    public class DbContextConfig
    {
        public string Nome { get; set; } = string.Empty;
        public string TipoBanco { get; set; } = string.Empty;
        public string ConnectionString { get; set; } = string.Empty;
        public Type ContextType { get; set; } = typeof(DbContext);
    }



}
