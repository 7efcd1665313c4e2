using System.Collections.Generic;
using System.Runtime.Serialization;
using priteZaCommon.DTO.MySql;
using priteZaCommon.DTO.Pg;

namespace priteZaCommon
{
    /// <summary>
    /// A server's logged history over the requested period: every session seen in every
    /// sample and the figures sampled. PgHistory and MySqlHistory add their servers' query lists.
    /// </summary>
    [KnownType(typeof(PgHistory))]
    [KnownType(typeof(MySqlHistory))]
    public class HistoryDataBase
    {
        public HistoryDataBase()
        {
            ListAllConnections = new List<HistoryConnection>();
            Figures = new List<HistoryFigure>();
        }

        public HistoryDataBase(string instanceName) : this()
        {
            InstanceName = instanceName;
        }

        public string InstanceName { get; set; }
        public List<HistoryConnection> ListAllConnections { get; set; }
        public List<HistoryFigure> Figures { get; set; }
    }
}
