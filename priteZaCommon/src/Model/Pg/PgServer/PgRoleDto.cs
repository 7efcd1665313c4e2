using System;
using System.Collections.Generic;

namespace priteZaCommon.Model.Pg.PgServer
{
    /// <summary>
    /// The permissions of the monitoring login's role on a PostgreSQL server (pg_roles), and the
    /// predefined roles that decide what it may see.
    /// </summary>
    public class PgRoleDto
    {
        public string RoleName { get; set; }
        public bool IsSuperuser { get; set; }
        public bool CanCreateRole { get; set; }
        public bool CanCreateDb { get; set; }
        public bool CanLogin { get; set; }
        public bool IsReplication { get; set; }
        public bool BypassRls { get; set; }
        public int ConnectionLimit { get; set; }
        public DateTime? ValidUntil { get; set; }

        /// <summary>
        /// The roles it is a direct member of.
        /// </summary>
        public List<string> MemberOf { get; set; } = new List<string>();

        /// <summary>
        /// pg_monitor: every session's query and the monitoring views.
        /// </summary>
        public bool HasPgMonitor { get; set; }
        public bool HasPgReadAllSettings { get; set; }
        public bool HasPgReadAllStats { get; set; }
        public bool HasPgReadServerFiles { get; set; }
        public bool HasPgSignalBackend { get; set; }
    }
}
