using System;
using System.Collections.Generic;

namespace priteZaCommon.Model.Sql
{
    /// <summary>
    /// Reads the detail and the live query progress of single sessions of one SQL Server.
    /// </summary>
    public class SqlSessionActivity
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly SqlServer _server;

        public SqlSessionActivity(SqlServer server)
        {
            _server = server;
        }

        /// <summary>
        /// The SQL text and plan of a session.
        /// </summary>
        public SessionDetail GetSessionDetail(string spid, string planHandle)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The operators of the query a session runs now, with their progress.
        /// </summary>
        public List<LiveQueryNode> GetLiveSessionStats(int spid, int requestId)
        {
            throw new NotImplementedException();
        }
    }
}
