using System.Collections.Generic;
using priteZaCommon.DTO.Sql;

namespace priteZaCommon.Model.Sql
{
    /// <summary>
    /// The deadlocks found on one SQL Server. Lock ExistingDeadlocks while reading it.
    /// </summary>
    public class DeadlockMonitor
    {
        public DeadlockMonitor()
        {
            ExistingDeadlocks = new List<Deadlock>();
        }

        public List<Deadlock> ExistingDeadlocks { get; set; }
    }
}
