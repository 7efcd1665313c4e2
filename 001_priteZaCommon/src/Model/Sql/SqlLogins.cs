using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using priteZaCommon.DTO.Sql;

namespace priteZaCommon.Model.Sql
{
    /// <summary>
    /// Reads the logins of one SQL Server with their roles and permissions.
    /// </summary>
    public class SqlLogins
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly SqlServer _server;

        public SqlLogins(SqlServer server)
        {
            _server = server;
        }

        public Task<List<SqlRolePerm>> GetLogins()
        {
            throw new NotImplementedException();
        }
    }
}
