using System;
using System.Collections.Generic;
using priteZaCommon.Model.Sql;

namespace priteZaCommon.Model.Agent
{
    /// <summary>
    /// The SQL Server Agent of one server: the history and the coming runs of its jobs.
    /// </summary>
    public class SqlAgent
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly SqlServer _server;

        public SqlAgent(SqlServer server)
        {
            _server = server;
            AgentJobExecutionList = new List<AgentJobExecution>();
            AgentJobScheduledExecutionList = new List<AgentJobScheduledExecution>();
        }

        public List<AgentJobExecution> AgentJobExecutionList { get; set; }
        public List<AgentJobScheduledExecution> AgentJobScheduledExecutionList { get; set; }

        /// <summary>
        /// Reads the steps of one job run into it.
        /// </summary>
        public void PopulateJobSteps(AgentJobExecution job)
        {
            throw new NotImplementedException();
        }
    }
}
