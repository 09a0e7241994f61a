/*
 * Runs the UpgradeVOConsole entry point end to end in a fresh temporary directory per test. The
 * data is an MDB with versions 1 to 3 and three scripts, plus a VO database whose customer
 * matches. The tests check exit codes, the log and database contents.
 */
using Microsoft.Data.Sqlite;
using System.IO;
using System.Linq;
using UpgradeVOConsole;
using Xunit;

public class ProgramTests
{
    public ProgramTests()
    {
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        Directory.CreateDirectory("server");
        // Each script adds one row to t, so COUNT(*) counts the scripts a database received.
        string count = "CREATE TABLE IF NOT EXISTS t (x); INSERT INTO t VALUES (1)";
        // Scripts 1 and 2 belong to version 2 and script 3 to version 3; Run sorts them by
        // ScriptId.
        Sql("vo.mdb", "CREATE TABLE version (VersionId, VersionNum, GitHash); INSERT INTO version VALUES (1, '1.0', 'a'), (2, '2.0', 'b'), (3, '3.0', 'c');"
            + "CREATE TABLE customer (CustId); INSERT INTO customer VALUES (7); CREATE TABLE script (ScriptId, VersionId, DBName, Script);"
            + $"INSERT INTO script VALUES (3, 3, 'REP', '{count}'), (1, 2, 'VO', '{count}'), (2, 2, 'DW', '{count}')");
        Sql("server/VO", "CREATE TABLE customer (CustId); INSERT INTO customer VALUES (7); CREATE TABLE version (VersionId, VersionNum, GitHash)");
    }

    static object Sql(string file, string sql)
    {
        // Without pooling, no cached connection keeps a file open while the program copies or
        // deletes it.
        using (SqliteConnection connection = new SqliteConnection("Pooling=False;Data Source=" + file))
        {
            connection.Open();
            // ExecuteScalar returns null when no row matches.
            return new SqliteCommand(sql, connection).ExecuteScalar();
        }
    }

    static int Start(params string[] args)
    {
        return (int)typeof(CommandArgsParser).Assembly.EntryPoint.Invoke(null, new object[] { args });
    }

    static int Run(params string[] args)
    {
        return Start("-m vo.mdb -v VO -w DW -r REP -u sa -p pw -d server".Split(' ').Concat(args).ToArray());
    }

    static string Log()
    {
        return File.ReadAllText(Directory.GetFiles(".", "mdb.upgrade.*.log").Single());
    }

    [Fact]
    public void UpgradeRunsScriptsOnEachDatabaseAndRecordsTarget()
    {
        Assert.Equal(0, Run());
        foreach (string db in new[] { "VO", "DW", "REP" })
            Assert.Equal(1L, Sql("server/" + db, "SELECT COUNT(*) FROM t"));
        Assert.Equal("3.0", Sql("server/VO", "SELECT VersionNum FROM version WHERE VersionId = 3 AND GitHash = 'c'"));
        Assert.Contains("VO VO, DW DW, REP REP", Log());
    }

    [Fact]
    public void VersionsComeFromTheMdb()
    {
        // Source 2.0 leaves only script 3, on REP, so DW's file is never created.
        Assert.Equal(0, Run("-s", "2.0"));
        Assert.False(File.Exists("server/DW"));
        Assert.Equal(2, Run("-t", "9.9"));
        Assert.Contains("unknown target version 9.9", Log());
        File.Delete("vo.mdb");
        Assert.Equal(2, Run());
    }

    [Fact]
    public void AnotherCustomerIsRefusedUnlessCustIdIsGiven()
    {
        Sql("server/VO", "UPDATE customer SET CustId = 8");
        // The run is refused with 3 before any script runs; -c 8 lets it succeed.
        Assert.Equal(3, Run());
        Assert.Contains("MDB customer 7 differs from customer 8 of VO", Log());
        Assert.False(File.Exists("server/DW"));
        Assert.Equal(0, Run("-c", "8"));
    }

    [Fact]
    public void SecondRunWithTheSameMdbIsRefusedUnlessGitHashIsIgnored()
    {
        Assert.Equal(0, Run());
        // VO already holds git hash c, so nothing runs; -g Y skips that check and DW gets a second
        // row.
        Assert.Equal(-1, Run());
        Assert.Contains("VO was previously upgraded with this MDB", Log());
        Assert.Equal(1L, Sql("server/DW", "SELECT COUNT(*) FROM t"));
        Assert.Equal(0, Run("-g", "Y"));
        Assert.Equal(2L, Sql("server/DW", "SELECT COUNT(*) FROM t"));
    }

    [Fact]
    public void SnapshotRevertsVOWhenAScriptFailsAndIsDroppedAfterwards()
    {
        Sql("vo.mdb", "INSERT INTO script VALUES (4, 3, 'VO', 'DROP TABLE missing')");
        // Script 4 fails after scripts 1 to 3; VO is restored from the snapshot, losing t, and the
        // snapshot is dropped.
        Assert.Equal(-1, Run("-f", "snapshots"));
        Assert.Contains("script 4 failed on VO, err: SQLite Error 1", Log());
        Assert.Null(Sql("server/VO", "SELECT name FROM sqlite_master WHERE name = 't'"));
        Assert.False(File.Exists("server/VO_snapshot"));
        Sql("vo.mdb", "DELETE FROM script WHERE ScriptId = 4");
        Assert.Equal(0, Run("-f", "snapshots"));
        Assert.False(File.Exists("server/VO_snapshot"));
        Assert.Equal(1L, Sql("server/VO", "SELECT COUNT(*) FROM t"));
        // A leftover snapshot file blocks creating a new one, and the run is expected to fail.
        File.Create("server/VO_snapshot").Close();
        Assert.Equal(-1, Run("-f", "snapshots", "-g", "Y"));
    }

    [Fact]
    public void MissingArgumentsGiveExitCodeOne()
    {
        Assert.Equal(1, Start());
        Assert.Equal(1, Start("-m", "vo.mdb", "-v", "VO"));
    }
}
