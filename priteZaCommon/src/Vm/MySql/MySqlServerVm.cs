using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using priteZaCommon.DTO.MySql;
using priteZaCommon.Model.MySql.MySqlServer;

namespace priteZaCommon.Vm.MySql
{
    /// <summary>
    /// View-model of one monitored MySQL or MariaDB server: its model (ServerModel) and its child
    /// view-models, sampled by the refresh loop of AbstractServerVm. The conf.xml settings are
    /// applied after construction by ConfHelper.SetMySqlServerVmFromXElement.
    /// </summary>
    public class MySqlServerVm : AbstractServerVm
    {
        /// <summary>
        /// How far back the rolling averages of RACountersDic reach.
        /// </summary>
        public static readonly TimeSpan RollingAverageSpan = TimeSpan.FromHours(1);

        private readonly Dictionary<string, Queue<Tuple<DateTime, double>>> _counterSamples =
            new Dictionary<string, Queue<Tuple<DateTime, double>>>();

        /// <param name="name">"host" or "host:port".</param>
        /// <param name="osUserName">OS login of the server's host, for its OS metrics ("" when none).</param>
        /// <param name="serverElement">This server's element of conf.xml, or null for a server not yet saved.</param>
        /// <param name="isService">True when the view-model runs inside the service; every caller
        /// passes true and nothing depends on it yet.</param>
        /// <param name="isLicensed">False when the server is beyond the licence's connection count.</param>
        public MySqlServerVm(string name, string userName, string password, string osUserName, string osPassword,
            int refreshIntervalSecs, string appDataFolder, LogManager logManager, XElement serverElement,
            bool isService, bool isLicensed)
            : base(name, userName, password, refreshIntervalSecs, appDataFolder, logManager, serverElement, isLicensed)
        {
            ServerModel = new MySqlServer(name, userName, password, osUserName, osPassword, refreshIntervalSecs);
            AddChild(new MySqlServerHealthCheckVm(ServerModel));
            AlerterVm = new AlerterVM(name, InstanceType.MySql, appDataFolder);
        }

        public override InstanceType InstanceType
        {
            get { return InstanceType.MySqlMariaDB; }
        }

        public MySqlServer ServerModel { get; private set; }

        protected override Dictionary<string, double> GetTriggerFigures()
        {
            return AlerterVM.FiguresOf(ServerModel.Metrics);
        }

        /// <summary>
        /// The rolling average of each sampled counter, by counter name; sent as the status
        /// response's CounterHourlyBaselines.
        /// </summary>
        public Dictionary<string, double> RACountersDic { get; private set; } = new Dictionary<string, double>();

        protected override async Task RefreshServerAsync()
        {
            await ServerModel.Refresh(QueryTimeoutSeconds);

            MySqlMetrics m = ServerModel.Metrics;
            var counters = new Dictionary<string, double>
            {
                { "ThreadsConnected", m.ThreadsConnected },
                { "ThreadsRunning", m.ThreadsRunning },
                { "QueriesPerSec", m.QueriesPerSec },
                { "SlowQueriesPerSec", m.SlowQueriesPerSec },
                { "BytesReceivedPerSec", m.BytesReceivedPerSec },
                { "BytesSentPerSec", m.BytesSentPerSec },
                { "BufferPoolHitPc", m.BufferPoolHitPc },
                { "CpuPc", ServerModel.HostOsMetrics.CpuPc }
            };
            UpdateRollingAverages(m.SampleTime, counters);
        }

        /// <summary>
        /// Adds a sample of each counter and replaces RACountersDic with the averages of the
        /// samples within RollingAverageSpan.
        /// </summary>
        private void UpdateRollingAverages(DateTime sampleTime, Dictionary<string, double> counters)
        {
            var averages = new Dictionary<string, double>();
            foreach (var counter in counters)
            {
                Queue<Tuple<DateTime, double>> samples;
                if (!_counterSamples.TryGetValue(counter.Key, out samples))
                    _counterSamples[counter.Key] = samples = new Queue<Tuple<DateTime, double>>();
                samples.Enqueue(Tuple.Create(sampleTime, counter.Value));
                while (samples.Peek().Item1 < sampleTime - RollingAverageSpan)
                    samples.Dequeue();
                averages[counter.Key] = samples.Average(s => s.Item2);
            }
            RACountersDic = averages;
        }
    }
}
