/*
 * Checks that refreshing unused indexes against an unreachable server gives an empty list, not an
 * error.
 */
using priteZaCommon.Model.Sql;
using Xunit;

namespace priteZa.Tests
{
    public class IndexesTests
    {
        [Fact]
        public async System.Threading.Tasks.Task RefreshUnused_against_an_absent_server_returns_an_empty_list()
        {
            // The two-second connect timeout keeps the failure quick.
            var indexes = new Indexes("db", "Server=127.0.0.1,1;User Id=sa;Password=x;Connect Timeout=2;TrustServerCertificate=true");
            var unused = await indexes.RefreshUnused();
            Assert.Empty(unused);
        }
    }
}
