namespace priteZaCommon
{
    /// <summary>
    /// The kind of a monitored server. The parts of the program spell the kinds in several ways;
    /// each kind has one value and the other spellings are aliases of it. AzureDatabase names the
    /// kind of an Azure server's entry in conf.xml (WindowsService loads Azure servers by it).
    /// </summary>
    public enum InstanceType
    {
        SqlServer = 0,
        Sql = SqlServer,
        Sql_OnPrem = SqlServer,
        OnPremSQL = SqlServer,
        OnPrem = SqlServer,

        AzureSqlServer = 1,
        Azure = AzureSqlServer,
        AzureServer = AzureSqlServer,
        AzureDatabase = AzureSqlServer,

        AzureSqlDatabase = 2,
        AzureSql = AzureSqlDatabase,
        AzureSqlDb = AzureSqlDatabase,
        AzureDb = AzureSqlDatabase,
        AzureDB = AzureSqlDatabase,
        AzureDbSQL = AzureSqlDatabase,
        AzureElasticDb = AzureSqlDatabase,

        PostgreSql = 3,
        PostgreSQL = PostgreSql,
        Postgres = PostgreSql,
        PgSql = PostgreSql,
        Pg = PostgreSql,

        MySqlMariaDB = 4,
        MySql = MySqlMariaDB,

        Oracle = 5
    }
}
