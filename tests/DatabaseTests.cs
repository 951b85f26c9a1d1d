using Xunit;

namespace U8DBTool.Tests
{
    /// <summary>Shrinking and index rebuilds, through Database as FrmMaintenance calls it, against the stand-in.</summary>
    public class DatabaseTests
    {
        private readonly Database _database = new Database(StandIn.SampleDatabase, StandIn.ConnectionString);

        [Fact]
        public void ShrinkStatementRuns()
        {
            _database.ExecuteSql("DBCC shrinkdatabase(N'" + StandIn.SampleDatabase + "',  TRUNCATEONLY )");
        }

        [Fact]
        public void ReIndexRuns()
        {
            _database.ReIndex();
        }
    }
}
