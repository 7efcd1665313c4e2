using System;
using System.Collections.Generic;
using System.ServiceModel;
using priteZaCommon.DTO;
using priteZaCommon.DTO.MySql;
using priteZaCommon.DTO.Pg;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model;

namespace priteZaCommon
{
    /// <summary>
    /// The duplex callback contract of IWcfService: what the service pushes to each subscribed
    /// client. The DateTime is the service's send time.
    /// </summary>
    public interface IServerRefreshCallBack
    {
        [OperationContract(IsOneWay = true)]
        void OnSqlServerRefreshed(SqlServerStatusResponse response, DateTime sentAt);

        [OperationContract(IsOneWay = true)]
        void OnSqlServerStopped(string serverName, DateTime sentAt);

        [OperationContract(IsOneWay = true)]
        void OnSqlServerStarted(string serverName, DateTime sentAt);

        [OperationContract(IsOneWay = true)]
        void OnSqlServerSettingsUpdate(SqlServerOptions options, DateTime sentAt);

        /// <summary>
        /// No service path calls this yet: Azure server responses are not broadcast.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnAzureServerRefreshed(AzureServerStatusResponse response, DateTime sentAt);

        [OperationContract(IsOneWay = true)]
        void OnAzureServerStopped(string serverName, DateTime sentAt);

        [OperationContract(IsOneWay = true)]
        void OnAzureServerStarted(string serverName, DateTime sentAt);

        [OperationContract(IsOneWay = true)]
        void OnAzureDbRefreshed(AzureDbStatusResponse response, DateTime sentAt);

        [OperationContract(IsOneWay = true)]
        void OnAzureDbStopped(string instanceName, DateTime sentAt);

        [OperationContract(IsOneWay = true)]
        void OnAzureDbStarted(string instanceName, DateTime sentAt);

        [OperationContract(IsOneWay = true)]
        void OnPgServerRefreshed(PgServerStatusResponse response, DateTime sentAt);

        [OperationContract(IsOneWay = true)]
        void OnPgServerStopped(string instanceName, DateTime sentAt);

        [OperationContract(IsOneWay = true)]
        void OnPgServerStarted(string instanceName, DateTime sentAt);

        /// <summary>
        /// No service path calls this yet; the hub's handler takes the SQL Server options type.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnPgServerSettingsUpdate(SqlServerOptions options, DateTime sentAt);

        [OperationContract(IsOneWay = true)]
        void OnMySqlServerRefreshed(MySqlServerStatusResponse response, DateTime sentAt);

        [OperationContract(IsOneWay = true)]
        void OnMySqlServerStopped(string instanceName, DateTime sentAt);

        [OperationContract(IsOneWay = true)]
        void OnMySqlServerStarted(string instanceName, DateTime sentAt);

        /// <summary>
        /// No service path calls this yet; the hub's handler takes the SQL Server options type.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnMySqlServerSettingsUpdate(SqlServerOptions options, DateTime sentAt);

        [OperationContract(IsOneWay = true)]
        void OnIndexJobStatusChange(IndexJob job);

        /// <summary>
        /// Carries GotDbSchemaArgs.Indexes: the index partitions of the database whose schema
        /// the index manager has loaded.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnGotDbSchema(List<FragmentIndex> indexes);

        /// <summary>
        /// The whole pending queue of extended events, sent as one batch.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnExEventRaised(List<ExEvent> exEvents);
    }
}
