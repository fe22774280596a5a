/*
 * Holds SQL Server login details and builds an ADO.NET connection string from them with
 * SqlConnectionStringBuilder each time ConnectionString is read.
 */
using Microsoft.Data.SqlClient;

namespace Worker.Shared.Entities
{
    // www.connectionstrings.com/sql-server/
    public class DadosConexao
    {
        public string? ServerName { get; set; }
        public string? UserName { get; set; }
        public string? Password { get; set; }
        public string? UserId { get; set; }
        public string? Database { get; set; }

        public string ConnectionString
        {
            get
            {

                    // ServerName, UserName, Password and Database fill Data Source, User ID,
                    // Password and Initial Catalog, and TrustServerCertificate makes the client
                    // accept the server certificate without validating its chain.
                    return new SqlConnectionStringBuilder
                    {
                        DataSource = ServerName,
                        UserID = UserName,
                        Password = Password,
                        InitialCatalog = Database,
                        TrustServerCertificate = true
                    }.ConnectionString;
            }
        }
    }
}
