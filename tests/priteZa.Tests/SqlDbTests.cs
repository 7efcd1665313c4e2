/*
 * These tests build a SqlServerVM directly, with no service, and change its
 * ServerModel.ChildSqlDbs to check how SqlDbSummaryVM.UpdateCollections keeps one SqlDbVM per
 * database. They also check that summaries are read only after SetChildDbsRequireSummaryData. A
 * second test asks a running service for the tables of a database it does not know.
 */
using System.Linq;
using priteZaCommon.Model.Sql;
using priteZaCommon.Vm.Sql;
using Xunit;

namespace priteZa.Tests
{
    /// <summary>
    /// The databases of a SQL Server as the service browses them: the tree under its
    /// SqlDbSummaryVM, kept in line with the server's databases.
    /// </summary>
    public class SqlDbTests
    {
        private static SqlDb Db(string name)
        {
            // Each connection string targets port 1 with a 2-second connect timeout, so a summary
            // read fails quickly.
            return new SqlDb { Name = name, ConnectionString = "Server=127.0.0.1,1;Database=" + name + ";User Id=sa;Password=x;Connect Timeout=2;TrustServerCertificate=true" };
        }

        [Fact]
        public void The_databases_node_follows_the_servers_databases_and_reads_summaries_only_when_asked()
        {
            var serverVm = new SqlServerVM("127.0.0.1,1", "i8-guid", "sa", "x", 5, TestPaths.DataFolder, null, null, true);
            var summaryVm = serverVm.SqlDbSummaryVm;
            serverVm.ServerModel.ChildSqlDbs.Add(Db("i8_a"));
            serverVm.ServerModel.ChildSqlDbs.Add(Db("i8_b"));

            // One SqlDbVM is built per child database, in the order of ChildSqlDbs.
            summaryVm.UpdateCollections();
            var dbVms = summaryVm.Children.Cast<SqlDbVM>().ToList();
            Assert.Equal(new[] { "i8_a", "i8_b" }, dbVms.Select(d => d.DbName));
            Assert.Same(serverVm, dbVms[0].ParentSqlServerVM);
            // Each database VM gets these ten children in this fixed order.
            Assert.Equal(new[] { "IndexesVM", "SqlDbLocksVM", "SqlDbMemoryVM", "SqlDbQueriesVM", "SqlDbHealthCheckVM", "TablesVM", "TranLogVM", "DefaultTraceVM", "FilesVM", "SqlQueriesVM" },
                dbVms[0].Children.Select(c => c.GetType().Name));
            // Building the tree reads no metadata.
            Assert.Empty(summaryVm.DbMetaDataList);

            serverVm.ServerModel.ChildSqlDbs.RemoveAt(0);
            summaryVm.UpdateCollections();
            // The remaining database keeps its existing VM object; it is not rebuilt.
            Assert.Same(dbVms[1], summaryVm.Children.Single());

            serverVm.ServerModel.SetChildDbsRequireSummaryData();
            // Once summaries are required, UpdateCollections tries to read them, and the
            // unreachable server makes it throw. The flag stays set and no metadata is stored.
            Assert.ThrowsAny<System.Exception>(() => summaryVm.UpdateCollections());
            Assert.True(serverVm.ServerModel.ChildSqlDbs.Single().RequiresSummaryData);
            Assert.Empty(summaryVm.DbMetaDataList);
        }

        [Fact]
        public void RequestTables_of_an_unknown_database_answers_a_failed_response_with_the_reason()
        {
            var service = TestService.Start(1);
            try
            {
                var response = service.RequestTables("i8_nosuchserver", "i8_db").Result;
                Assert.False(response.Success);
                Assert.Null(response.Data);
                // The failed response names the database in its error message and carries no data.
                Assert.Equal("Db i8_db not found!", response.ErrorMessage);
            }
            finally
            {
                service.Dispose();
            }
        }
    }
}
