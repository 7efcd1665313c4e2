using System;
using System.IO;
using System.Linq;
using Dapper;
using Mono.Data.Sqlite;

namespace priteZaCommon
{
    /// <summary>
    /// Base of the service's SQLite files: opening one creates the file and its tables when they
    /// are absent, so a template file may be empty.
    /// </summary>
    public abstract class SqliteDbFile
    {
        private readonly string _connectionString;

        /// <param name="path">The file, as the service spells it (Windows separators allowed).</param>
        /// <param name="schemaSql">CREATE TABLE IF NOT EXISTS statements run on every open.</param>
        protected SqliteDbFile(string path, string schemaSql)
        {
            FilePath = ToNativePath(path);
            string folder = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);

            _connectionString = new SqliteConnectionStringBuilder { DataSource = FilePath, Version = 3 }.ConnectionString;
            using (var conn = OpenConnection())
            {
                conn.Execute(schemaSql);
            }
        }

        /// <summary>
        /// The file's path as the native SQLite library needs it.
        /// </summary>
        protected string FilePath { get; private set; }

        /// <summary>
        /// Opens outside any ambient transaction: Mono's WCF channels leave a completed
        /// TransactionScope on the thread that opened them, on which Open would throw.
        /// </summary>
        protected SqliteConnection OpenConnection()
        {
            var conn = new SqliteConnection(_connectionString);
            using (new System.Transactions.TransactionScope(System.Transactions.TransactionScopeOption.Suppress))
            {
                conn.Open();
            }
            return conn;
        }

        /// <summary>
        /// The native library sees paths unmapped by Mono: on Unix, backslashes become slashes and
        /// each existing folder or file is matched without regard to case.
        /// </summary>
        private static string ToNativePath(string path)
        {
            if (Path.DirectorySeparatorChar == '\\')
                return path;

            string unixPath = path.Replace('\\', '/');
            string[] parts = unixPath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            string resolved = unixPath.StartsWith("/") ? "/" : "";
            bool parentExists = true;
            foreach (string part in parts)
            {
                string match = part;
                if (parentExists)
                {
                    string parent = resolved.Length == 0 ? "." : resolved;
                    string[] entries = Directory.Exists(parent) ? Directory.GetFileSystemEntries(parent).Select(Path.GetFileName).ToArray() : new string[0];
                    if (!entries.Contains(part))
                    {
                        match = entries.FirstOrDefault(e => string.Equals(e, part, StringComparison.OrdinalIgnoreCase));
                        if (match == null)
                        {
                            match = part;
                            parentExists = false;
                        }
                    }
                }
                resolved = resolved.Length == 0 ? match : Path.Combine(resolved, match);
            }
            return resolved;
        }
    }
}
