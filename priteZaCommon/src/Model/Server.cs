/*
 * Pairs a DataTableReader with an error message, and gives servers a name, a connection string and
 * an overridable RefreshData hook.
 */
using System.Data;

namespace priteZaCommon.Model
{
    public struct DataTableResult
    {
        public DataTableReader dataTableReader;
        public string errorMessage;

        public DataTableResult(DataTableReader dtr, string errorMsg)
        {
            this.dataTableReader = dtr;
            this.errorMessage = errorMsg;
        }
        
    }

    public abstract class Server
    {
        public string Name { get; set; }
        public string ConnectionString { get; set; }

        
        /// <summary>
        /// The base body is empty, so calling it on a subclass that doesn't override it does
        /// nothing.
        /// </summary>
        public virtual void RefreshData() { }
    }
}
