using System.Threading.Tasks;
using priteZaCommon.Model.Agent;
using priteZaCommon.Model.Sql;

namespace priteZaCommon.Vm
{
    /// <summary>
    /// The SQL Server Agent part of a SQL Server's tree: its job history and schedule.
    /// </summary>
    public class AgentVM : TreeViewItemVM
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public AgentVM(SqlServer server)
        {
            Agent = new SqlAgent(server);
        }

        public SqlAgent Agent { get; private set; }

        /// <summary>
        /// Reads Agent.AgentJobExecutionList again.
        /// </summary>
        public Task RefreshJobHistory()
        {
            return Agent.RefreshJobHistory();
        }

        /// <summary>
        /// Reads Agent.AgentJobScheduledExecutionList again.
        /// </summary>
        public Task RefreshJobSchedule()
        {
            return Agent.RefreshJobSchedule();
        }
    }
}
