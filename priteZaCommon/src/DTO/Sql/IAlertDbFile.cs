using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace priteZaCommon.DTO.Sql
{
    /// <summary>
    /// The alert history of the monitored servers.
    /// </summary>
    public interface IAlertDbFile
    {
        /// <summary>
        /// The alerts of one server that started between startTime and endTime; a null bound is
        /// open.
        /// </summary>
        Task<List<Alert>> GetAlertsHistory(string instanceName, InstanceType instanceType, DateTime? startTime, DateTime? endTime);

        void UpdateAlert(string instanceName, InstanceType instanceType, Alert alert);

        /// <summary>
        /// Deletes the history of every server.
        /// </summary>
        void ClearAllAlerts();

        /// <summary>
        /// Deletes the history of one server.
        /// </summary>
        void ClearAllAlerts(string instanceName);
    }
}
