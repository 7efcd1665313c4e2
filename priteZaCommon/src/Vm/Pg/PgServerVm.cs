using System.Threading.Tasks;
using System.Xml.Linq;
using priteZaCommon.Model.Pg.PgServer;

namespace priteZaCommon.Vm.Pg
{
    /// <summary>
    /// View-model of one monitored PostgreSQL server: its model (ServerModel) and its child
    /// view-models, sampled by the refresh loop of AbstractServerVm.
    /// </summary>
    public class PgServerVm : AbstractServerVm
    {
        /// <param name="osUserName">OS login of the server's host, for its OS metrics ("" when none).</param>
        /// <param name="isService">True when the view-model runs inside the service; every caller
        /// passes true and nothing depends on it yet.</param>
        public PgServerVm(string name, string userName, string password, string osUserName, string osPassword,
            int refreshIntervalSecs, string appDataFolder, LogManager logManager, XElement serverElement,
            bool isService, bool isLicensed)
            : base(name, userName, password, refreshIntervalSecs, appDataFolder, logManager, serverElement, isLicensed)
        {
            ServerModel = new PgServer(name, userName, password, osUserName, osPassword, refreshIntervalSecs);
            AddChild(new PgServerHealthCheckVm(ServerModel));
            AlerterVm = new AlerterVM(name, InstanceType.PostgreSql, appDataFolder);
        }

        public override InstanceType InstanceType
        {
            get { return InstanceType.PostgreSql; }
        }

        public PgServer ServerModel { get; private set; }

        protected override System.Collections.Generic.Dictionary<string, double> GetTriggerFigures()
        {
            return AlerterVM.FiguresOf(ServerModel.Metrics);
        }

        protected override Task RefreshServerAsync()
        {
            ServerModel.QueryTimeoutSeconds = QueryTimeoutSeconds;
            ServerModel.RefreshIntervalSecs = RefreshIntervalSecs;
            return ServerModel.RefreshAsync();
        }
    }
}
