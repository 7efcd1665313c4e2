using System;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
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
        public Task CallLoadChildren()
        {
            throw new NotImplementedException();
        }

        protected override Task RefreshServerAsync()
        {
            throw new NotImplementedException();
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
                ConnectTimeout = 30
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
