using System.Data;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace priteZaCommon
{
    /// <summary>
    /// Runs one query on its own connection and returns the rows as a table.
    /// </summary>
    public class CancellableDataAccess
    {
        public async Task<DataTable> GetDataTableAsync(string sql, string connectionString, int timeoutSeconds)
        {
            using (var conn = new SqlConnection(connectionString))
            {
                await conn.OpenAsync();
                using (var cmd = new SqlCommand(sql, conn) { CommandTimeout = timeoutSeconds })
                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    var dt = new DataTable();
                    dt.Load(reader);
                    return dt;
                }
            }
        }
    }
}
