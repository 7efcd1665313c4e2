namespace priteZaCommon.Model.MySql.MySqlServer
{
    /// <summary>
    /// A privilege of the monitoring login that MySqlServer.GetPermissions checks; its values come
    /// with that check.
    /// </summary>
    public enum MySqlPermissionType
    {
    }
}
