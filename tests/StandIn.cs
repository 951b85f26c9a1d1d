using System;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace U8DBTool.Tests
{
    /// <summary>The SQL Server stand-in that stubs/start-sqlserver.sh starts, as the program sees it.</summary>
    static class StandIn
    {
        public static readonly string ConnectionString = Environment.GetEnvironmentVariable("U8DBTOOL_CONNECTION")
            ?? "Data Source=127.0.0.1,14330;Initial Catalog=master;User ID=sa;Password=U8DBTool_sa1";

        public const string SampleDatabase = "UFDATA_001_2024";
    }
}
