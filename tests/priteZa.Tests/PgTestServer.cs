using System;
using System.Linq;
using System.Threading;
using Npgsql;
using priteZaCommon;
using priteZaCommon.DTO.Pg;
using quaviRel;

namespace priteZa.Tests
{
    /// <summary>
    /// The PostgreSQL server of the tests (127.0.0.1, port 5432 or PRITEZA_TEST_PG_PORT) with the
    /// tests' login priteza, and the steps the PostgreSQL tests share.
    /// </summary>
    public static class PgTestServer
    {
        public static readonly int Port = int.Parse(Environment.GetEnvironmentVariable("PRITEZA_TEST_PG_PORT") ?? "5432");

        /// <summary>
        /// The server as the service names it, on the given host name ("127.0.0.1", "localhost").
        /// </summary>
        public static string Name(string host = "127.0.0.1")
        {
            return host + ":" + Port;
        }

        public static NpgsqlConnection Open(string user = "priteza", string password = "priteza", string applicationName = null)
        {
            var conn = new NpgsqlConnection(new NpgsqlConnectionStringBuilder
            {
                Host = "127.0.0.1", Port = Port, Database = "postgres", Username = user, Password = password,
                ApplicationName = applicationName, Pooling = false, Enlist = false
            }.ConnectionString);
            conn.Open();
            return conn;
        }

        public static object Scalar(NpgsqlConnection conn, string sql)
        {
            using (var cmd = new NpgsqlCommand(sql, conn))
                return cmd.ExecuteScalar();
        }

        public static void Exec(string sql)
        {
            using (var conn = Open())
                Scalar(conn, sql);
        }

        public static PgServerStatusResponse Status(WcfService service, string name)
        {
            return service.RequestAllCurrentPgServerStatuses().Result.FirstOrDefault(s => s.Name == name);
        }

        /// <summary>
        /// Polls until the condition holds, for at most the given seconds.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int seconds = 30)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > until)
                    return false;
                Thread.Sleep(250);
            }
            return true;
        }

        /// <summary>
        /// Removes the servers from the service (which ends their sampling) and disposes it.
        /// </summary>
        public static void Stop(WcfService service, params string[] names)
        {
            foreach (var name in names)
                service.RequestDisconnectServer(name, InstanceType.PostgreSql);
            service.Dispose();
            NpgsqlConnection.ClearAllPools();
        }
    }
}
