/*
 * Runs one catalog query over the server's SQL logins, Windows logins and Windows groups and turns
 * each row into a SqlRolePerm. Role memberships and permissions are flattened into comma-separated
 * text inside the query, so the C# side only copies columns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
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

        /// <summary>
        /// FOR XML PATH('') concatenates the ", name" pieces into one string, and STUFF removes the
        /// first two characters. Roles a and b give ", a, b", which becomes "a, b". A login with no
        /// roles gets NULL.
        /// </summary>
        private const string LoginsSql = @"
SELECT p.name, p.type_desc, p.is_disabled,
       STUFF((SELECT N', ' + r.name FROM sys.server_role_members m
              JOIN sys.server_principals r ON r.principal_id = m.role_principal_id
              WHERE m.member_principal_id = p.principal_id ORDER BY r.name FOR XML PATH('')), 1, 2, N'') AS roles,
       STUFF((SELECT N', ' + sp.state_desc + N' ' + sp.permission_name FROM sys.server_permissions sp
              WHERE sp.grantee_principal_id = p.principal_id ORDER BY sp.permission_name FOR XML PATH('')), 1, 2, N'') AS perms
FROM sys.server_principals p
WHERE p.type IN ('S', 'U', 'G')
ORDER BY p.name";

        private readonly SqlServer _server;

        public SqlLogins(SqlServer server)
        {
            _server = server;
        }

        public async Task<List<SqlRolePerm>> GetLogins()
        {
            // Uses the server's query timeout, or 10 seconds when that is zero or less.
            var table = await SqlDataAccess.GetDataTableAsync(_server.ConnectionString, LoginsSql,
                _server.QueryTimeoutSeconds > 0 ? _server.QueryTimeoutSeconds : 10);
            // A NULL role or permission list becomes an empty string, so these two properties are
            // never null.
            return table.Rows.Cast<DataRow>().Select(r => new SqlRolePerm
            {
                LoginName = r["name"].ToString(),
                LoginType = r["type_desc"].ToString(),
                IsDisabled = Convert.ToBoolean(r["is_disabled"]),
                Roles = r["roles"] as string ?? "",
                Permissions = r["perms"] as string ?? ""
            }).ToList();
        }
    }
}
