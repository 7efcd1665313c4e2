namespace priteZaCommon.Model.MySql.MySqlServer
{
    /// <summary>
    /// A privilege of the monitoring login that MySqlServer.GetPermissions checks.
    /// </summary>
    public enum MySqlPermissionType
    {
        /// <summary>
        /// PROCESS: every connection in the session list, and SHOW ENGINE INNODB STATUS.
        /// </summary>
        Process,

        /// <summary>
        /// SUPER: killing the connections of other users.
        /// </summary>
        Super,

        /// <summary>
        /// SELECT on performance_schema, which the sys views read.
        /// </summary>
        SelectPerformanceSchema,

        /// <summary>
        /// SELECT on the sys schema.
        /// </summary>
        SelectSys
    }
}
