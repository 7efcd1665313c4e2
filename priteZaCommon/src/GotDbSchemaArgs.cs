using System;
using System.Collections.Generic;

namespace priteZaCommon
{
    /// <summary>
    /// The index partitions of one database, loaded by IndexManager.GetSqlDbSchema.
    /// </summary>
    public class GotDbSchemaArgs : EventArgs
    {
        public List<FragmentIndex> Indexes { get; set; }
    }
}
