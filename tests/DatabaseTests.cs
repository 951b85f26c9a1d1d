using Xunit;

namespace U8DBTool.Tests
{
    /// <summary>Jobs 4 and 5, through Database as FrmMaintenance calls it, against the stand-in.</summary>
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
