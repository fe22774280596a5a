// Stand-in for the SAP HANA EF Core provider (UseSAPHANA), which no package served here has:
// it hands the options on to EF Core's InMemory provider, one in-memory database per connection string.
namespace Microsoft.EntityFrameworkCore
{
    public static class SapHanaDbContextOptionsExtensions
    {
        public static DbContextOptionsBuilder UseSAPHANA(this DbContextOptionsBuilder optionsBuilder, string connectionString)
        {
            return optionsBuilder.UseInMemoryDatabase(connectionString);
        }
    }
}
