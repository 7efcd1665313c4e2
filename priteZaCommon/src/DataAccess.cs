using System;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.SqlClient;

namespace priteZaCommon
{
    /// <summary>
    /// Maps the rows of a SQL Server query to objects by column name.
    /// </summary>
    public class DataAccess
    {
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Result holds a List of T; on failure ExceptionMessage holds the error, prefixed by the
        /// caller's name.
        /// </summary>
        public async Task<SqlQueryResult> GetSqlQueryResult<T>(string sql, string connectionString, string caller)
        {
            try
            {
                using (var conn = new SqlConnection(connectionString))
                {
                    var rows = await conn.QueryAsync<T>(sql);
                    return new SqlQueryResult { Result = rows.ToList() };
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, caller);
                return new SqlQueryResult { ExceptionMessage = caller + ": " + ex.Message };
            }
        }
    }
}
