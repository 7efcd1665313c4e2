namespace priteZaCommon.DTO.Sql
{
    /// <summary>
    /// A server login with its roles and permissions.
    /// </summary>
    public class SqlRolePerm
    {
        public string LoginName { get; set; }
        public string LoginType { get; set; }
        public bool IsDisabled { get; set; }
        public string Roles { get; set; }
        public string Permissions { get; set; }
    }
}
