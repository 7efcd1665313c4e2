using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace priteZaCommon.Vm
{
    /// <summary>
    /// The events of the server's default trace that concern one database, by kind.
    /// </summary>
    public class DefaultTraceVM : TreeViewItemVM
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly string _connectionString;
        private readonly string _dbName;

        public DefaultTraceVM(string connectionString, string dbName)
        {
            _connectionString = connectionString;
            _dbName = dbName;
        }

        public List<DefaultTraceSchema> ListSchema { get; set; } = new List<DefaultTraceSchema>();
        public List<DefaultTraceSecurity> ListSecurity { get; set; } = new List<DefaultTraceSecurity>();
        public List<DefaultTraceGrowth> ListGrowths { get; set; } = new List<DefaultTraceGrowth>();
        public List<DefaultTraceError> ListErrors { get; set; } = new List<DefaultTraceError>();
        public List<DefaultTraceFullText> ListFullText { get; set; } = new List<DefaultTraceFullText>();

        public Task RefreshSchema()
        {
            throw new NotImplementedException();
        }

        public Task RefreshSecurity()
        {
            throw new NotImplementedException();
        }

        public Task RefreshGrowths()
        {
            throw new NotImplementedException();
        }

        public Task RefreshErrors()
        {
            throw new NotImplementedException();
        }

        public Task RefreshFullText()
        {
            throw new NotImplementedException();
        }
    }
}
