using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Dapper;
using Microsoft.Data.SqlClient;
using priteZaCommon.Model.Azure;

namespace priteZaCommon.Vm.Azure
{
    /// <summary>
    /// View-model of a monitored Azure SQL logical server. Its children are one AzureDbVM per
    /// user database, each sampled on its own refresh loop.
    /// </summary>
    public class AzureServerVM : AbstractServerVm
    {
        private new static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private const string QueryServerPerms = "SELECT permission_name FROM fn_my_permissions(NULL, 'SERVER')";

        private const string QueryDatabases = @"
SELECT d.name, d.state_desc, dso.edition, dso.service_objective, dso.elastic_pool_name
FROM sys.databases d
LEFT JOIN sys.database_service_objectives dso ON dso.database_id = d.database_id
ORDER BY d.name";

        public AzureServerVM(string name, string userName, string password, int refreshIntervalSecs,
            string appDataFolder, LogManager logManager)
            : this(name, userName, password, refreshIntervalSecs, appDataFolder, logManager, null, true)
        {
        }

        /// <summary>
        /// serverElement is the server's element of conf.xml (null for none); isLicensed is false
        /// for a server loaded beyond the licence's connection count.
        /// </summary>
        public AzureServerVM(string name, string userName, string password, int refreshIntervalSecs,
            string appDataFolder, LogManager logManager, XElement serverElement, bool isLicensed)
            : base(name, userName, password, refreshIntervalSecs, appDataFolder, logManager, serverElement, isLicensed)
        {
            AzureServer = new AzureServer
            {
                Name = name,
                DisplayName = name,
                UserName = userName,
                RefreshIntervalSecs = refreshIntervalSecs,
                ConnectionString = CreateConnectionString(name, "master", userName, password)
            };
            // A stopped server stops sampling its databases; its next sample starts them again.
            RefreshStopped += (sender, e) =>
            {
                foreach (var db in Children.OfType<AzureDbVM>().ToList())
                    db.Disconnect();
            };
        }

        public override InstanceType InstanceType
        {
            get { return InstanceType.AzureSqlServer; }
        }

        public AzureServer AzureServer { get; private set; }

        /// <summary>
        /// Reads the server's databases and adds an AzureDbVM for each new one (and removes those
        /// dropped), keeping AzureServer.ChildAzureDbs in step.
        /// </summary>
        public async Task CallLoadChildren()
        {
            using (var conn = new SqlConnection(AzureServer.ConnectionString))
            using (var reader = await conn.ExecuteReaderAsync(QueryDatabases, commandTimeout: QueryTimeoutSeconds))
            {
                var databases = new DataTable();
                databases.Load(reader);
                LoadChildren(databases);
            }
        }

        /// <summary>
        /// Keeps one AzureDbVM for each online user database among the rows of sys.databases
        /// (with their service objectives); while this server samples, it starts the databases
        /// not sampled yet, except those the user stopped.
        /// </summary>
        internal void LoadChildren(DataTable databases)
        {
            var online = databases.Rows.Cast<DataRow>()
                .Where(r => r.Field<string>("name") != "master" && r.Field<string>("state_desc") == "ONLINE")
                .ToList();
            var names = online.Select(r => r.Field<string>("name")).ToList();

            foreach (var gone in Children.OfType<AzureDbVM>().Where(db => !names.Contains(db.DbName)).ToList())
            {
                gone.Disconnect();
                Children.Remove(gone);
                AzureServer.ChildAzureDbs.Remove(gone.AzureDb);
            }

            foreach (var row in online)
            {
                var db = Children.OfType<AzureDbVM>().FirstOrDefault(d => d.DbName == row.Field<string>("name"));
                if (db == null)
                {
                    db = AddChild(new AzureDbVM(this, row.Field<string>("name"), Password));
                    AzureServer.ChildAzureDbs.Add(db.AzureDb);
                }
                db.AzureDb.ServiceTier = row.Field<string>("edition");
                db.AzureDb.ServiceObjective = row.Field<string>("service_objective");
                db.AzureDb.ElasticPoolName = row.Field<string>("elastic_pool_name");

                if (IsRefreshing && !db.IsRefreshing && !db.IsStoppedByUser)
                    Task.Run(() => db.Connect());
            }
        }

        /// <summary>
        /// Reads the login's server permissions on master, then the databases.
        /// </summary>
        protected override async Task RefreshServerAsync()
        {
            try
            {
                AzureServer.QueryTimeoutSeconds = QueryTimeoutSeconds;
                using (var conn = new SqlConnection(AzureServer.ConnectionString))
                {
                    var perms = await conn.QueryAsync<string>(QueryServerPerms, commandTimeout: QueryTimeoutSeconds);
                    AzureServer.MyServerPerms = perms.Distinct().ToDictionary(p => p, p => true);
                }
                AzureServer.HasViewServerPerformanceState = AzureServer.MyServerPerms.ContainsKey("VIEW SERVER PERFORMANCE STATE")
                    || AzureServer.MyServerPerms.ContainsKey("VIEW SERVER STATE");
                AzureServer.AccessLevel = AzureServer.HasViewServerPerformanceState ? "VIEW SERVER STATE" : "Limited";
                await CallLoadChildren();
                AzureServer.IsConnected = true;
            }
            catch (Exception)
            {
                AzureServer.IsConnected = false;
                throw;
            }
        }

        /// <summary>
        /// Applies this server's settings from its element of conf.xml (after the clients saved
        /// the servers file) to this view-model, its model and its databases. A missing or
        /// malformed attribute leaves that setting as it was.
        /// </summary>
        public void UpdatePropsFromXml(XElement server)
        {
            if (server == null)
                return;

            ServerElement = server;

            int refreshSecs;
            if (TryReadInt(server, "RefreshInterval", out refreshSecs))
            {
                refreshSecs = Math.Max(refreshSecs, 2);
                RefreshIntervalSecs = refreshSecs;
                AzureServer.RefreshIntervalSecs = refreshSecs;
            }

            int value;
            if (TryReadInt(server, "QueryTimeoutSeconds", out value))
                QueryTimeoutSeconds = value;
            if (TryReadInt(server, "RetryConnectionMinutes", out value))
                RetryConnectionMinutes = value;
            if (TryReadInt(server, "BackgroundSamplingIntervalMinutes", out value))
                BackgroundSamplingIntervalMinutes = value;

            bool flag;
            if (TryReadBool(server, "WriteToLog", out flag))
                WriteToLog = flag;
            if (TryReadBool(server, "StoppedByUser", out flag))
                IsStoppedByUser = flag;

            var group = server.Attribute("ServerGroup");
            if (group != null)
                ServerGroupName = group.Value;

            foreach (var db in Children.OfType<AzureDbVM>().ToList())
                db.CopySettingsFromParent();
        }

        /// <summary>
        /// Stops this server's refresh loop and those of its databases.
        /// </summary>
        public override void Disconnect()
        {
            foreach (var db in Children.OfType<AzureDbVM>().ToList())
                db.Disconnect();
            base.Disconnect();
        }

        /// <summary>
        /// A SQL login connection string for one database of an Azure SQL server; always
        /// encrypted.
        /// </summary>
        internal static string CreateConnectionString(string serverName, string dbName, string userName, string password)
        {
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = serverName,
                InitialCatalog = dbName,
                UserID = userName ?? "",
                Password = password ?? "",
                Encrypt = true,
                TrustServerCertificate = false,
                ConnectTimeout = 30,
                // Mono's WCF leaves a completed TransactionScope on the threads it used, on which
                // enlisting would fail.
                Enlist = false
            };
            return builder.ConnectionString;
        }

        private bool TryReadInt(XElement server, string attributeName, out int value)
        {
            value = 0;
            var attribute = server.Attribute(attributeName);
            if (attribute == null)
                return false;
            if (int.TryParse(attribute.Value, out value))
                return true;
            logger.Warn(Name + ": conf.xml attribute " + attributeName + " is not a number: " + attribute.Value);
            return false;
        }

        private bool TryReadBool(XElement server, string attributeName, out bool value)
        {
            value = false;
            var attribute = server.Attribute(attributeName);
            if (attribute == null)
                return false;
            if (bool.TryParse(attribute.Value, out value))
                return true;
            logger.Warn(Name + ": conf.xml attribute " + attributeName + " is not true or false: " + attribute.Value);
            return false;
        }
    }
}
