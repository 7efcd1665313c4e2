using System;
using System.Threading.Tasks;
using priteZaCommon.Helpers;
using priteZaCommon.Model;
using priteZaCommon.Model.Azure;

namespace priteZaCommon.Vm.Azure
{
    /// <summary>
    /// View-model of one database of an Azure SQL server, the monitored object of
    /// InstanceType.AzureSqlDatabase. It is sampled on its own refresh loop, with its parent's
    /// settings; its Name is "server::db".
    /// </summary>
    public class AzureDbVM : AbstractServerVm
    {
        public delegate void ExEventRaisedEventHandler(ExEvent exEvent);

        /// <summary>
        /// Raised for each extended event captured on the database.
        /// </summary>
        public event ExEventRaisedEventHandler ExEventRaised;

        /// <summary>
        /// Built by the parent server when it finds the database; password is the parent's.
        /// </summary>
        public AzureDbVM(AzureServerVM parentAzureServerVM, string dbName, string password)
            : base(parentAzureServerVM.Name + TVIHelper.AzInstanceSeparator + dbName, parentAzureServerVM.UserName, password,
                parentAzureServerVM.RefreshIntervalSecs, parentAzureServerVM.AppDataFolder, parentAzureServerVM.LogManager,
                null, parentAzureServerVM.IsLicensed)
        {
            ParentAzureServerVM = parentAzureServerVM;
            DbName = dbName;
            FullyQualifiedDbName = Name;
            CopySettingsFromParent();

            AzureDb = new AzureDb
            {
                Name = dbName,
                FullyQualifiedDbName = FullyQualifiedDbName,
                InstanceName = FullyQualifiedDbName,
                DisplayName = dbName,
                ParentAzureServer = parentAzureServerVM.AzureServer,
                ConnectionString = AzureServerVM.CreateConnectionString(parentAzureServerVM.Name, dbName, UserName, password)
            };
            AzureDb.SqlSessionActivity = new AzureDbSessionActivity(AzureDb);
            AzureDb.ExEvents = new ExEvents(AzureDb);
            AzureDb.ExEvents.ExEventRaised += exEvent => ExEventRaised?.Invoke(exEvent);

            AddChild(new AzureDbHealthCheckVM(AzureDb));
            AddChild(new AzureDbLocksVM(AzureDb));
            AddChild(new AzureDbQueriesVM(AzureDb));
            AddChild(new AzureTablesVM(AzureDb));
            AddChild(new AzureDbIndexesVM(AzureDb));
            AlerterVm = new AlerterVM(Name, InstanceType.AzureSqlDatabase, AppDataFolder);
            AddChild(new AzureDbAlertsVM(AlerterVm));
        }

        public override InstanceType InstanceType
        {
            get { return InstanceType.AzureSqlDatabase; }
        }

        public AzureServerVM ParentAzureServerVM { get; private set; }
        public AzureDb AzureDb { get; private set; }

        protected override System.Collections.Generic.Dictionary<string, double> GetTriggerFigures()
        {
            return AlerterVM.FiguresOf(AzureDb);
        }
        public string DbName { get; private set; }

        /// <summary>
        /// "server::db".
        /// </summary>
        public string FullyQualifiedDbName { get; private set; }

        /// <summary>
        /// When a client last asked for the waits; MinValue when it stopped asking.
        /// </summary>
        public DateTime LastTimeWaitsRequested { get; set; } = DateTime.MinValue;

        public DateTime LastTimeIndexCurrentUsageRequested { get; set; } = DateTime.MinValue;

        public void SetIncludeQueryFullQueryText(bool include)
        {
            AzureDb.IncludeQueryFullQueryText = include;
        }

        /// <summary>
        /// Samples the database, with its waits while a client asks for them, and the current
        /// index usage while a client has asked for it lately.
        /// </summary>
        protected override async Task RefreshServerAsync()
        {
            AzureDb.QueryTimeoutSeconds = QueryTimeoutSeconds;
            await AzureDb.RefreshAsync(LastTimeWaitsRequested != DateTime.MinValue);
            if (DateTime.Now - LastTimeIndexCurrentUsageRequested <= UserInterestSpan)
                await ((AzureDbIndexesVM)this.GetTVIChildVm(nameof(AzureDbIndexesVM))).Indexes.RefreshCurrentUsage();
        }

        /// <summary>
        /// Takes the sampling settings and the server group of the parent server.
        /// </summary>
        internal void CopySettingsFromParent()
        {
            RefreshIntervalSecs = ParentAzureServerVM.RefreshIntervalSecs;
            QueryTimeoutSeconds = ParentAzureServerVM.QueryTimeoutSeconds;
            RetryConnectionMinutes = ParentAzureServerVM.RetryConnectionMinutes;
            BackgroundSamplingIntervalMinutes = ParentAzureServerVM.BackgroundSamplingIntervalMinutes;
            WriteToLog = ParentAzureServerVM.WriteToLog;
            ServerGroupName = ParentAzureServerVM.ServerGroupName;
        }
    }
}
