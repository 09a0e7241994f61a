/*
 * Console entry point that upgrades a set of SQL Server databases using an Access MDB. It parses
 * the options, builds connection strings and a dated log file, and resolves the source and target
 * version ids. It then drives an Upgrade through a customer check, an optional database snapshot
 * and the run itself. Afterwards it reverts or deletes the snapshot depending on the result. The
 * exit code reports the outcome: 0 for success, 1 to 3 for early failures, and -1 for a snapshot
 * or upgrade failure.
 */
using IxtaLor.VitalObjects.UpgradeVO;
using CommandLine;
using CommandLine.Text;
using System;
using System.IO;

namespace UpgradeVOConsole
{
    class Program
    {
        /// <summary>
        /// Process exit codes for failures detected before the upgrade starts.
        /// </summary>
        static int INVALID_ARGUMENTS = 1;
        static int UNKNOWN_VERSION = 2;
        static int DIFFERENT_CUSTOMER = 3;
        static int PREVIOUSLY_UPGRADED_WITH_MDB = 4;

        static int Main(string[] args)
        {
            if (args.Length == 0)
                return INVALID_ARGUMENTS;

            // Value is null when parsing fails, for example when a required option is missing.
            CommandArgsParser options = CommandLine.Parser.Default.ParseArguments<CommandArgsParser>(args)
                .Value;
            if (options == null)
                return INVALID_ARGUMENTS;

            // %S% and %DB% are placeholders in the server connection template that is passed to
            // Upgrade. Windows authentication appends an extra option to it.
            string SERVER = "NETWORK = DBMSSOCN; SERVER =%S%; DATABASE =%DB%";
            if (options.UseTrustedWindowsAuthentification)
                SERVER = SERVER + ";TRUSTED_CONNECTION=TRUE";

            // Without archive names, the archives fall back to the primary and warehouse
            // databases.
            if (String.IsNullOrEmpty(options.ARCHIVEDBName))
                options.ARCHIVEDBName = options.VODBName;
            if (String.IsNullOrEmpty(options.ARCHIVEWAREHOUSEDBName))
                options.ARCHIVEWAREHOUSEDBName = options.DWDBName;

            string DESTCON = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=";
            DESTCON = DESTCON + options.MdbFileName;

            DateTime dt = DateTime.Now;
            string LogDir = Environment.GetEnvironmentVariable("VO_LOG_DIR", EnvironmentVariableTarget.Machine);

            if (String.IsNullOrEmpty(LogDir))
            {
                LogDir = System.IO.Directory.GetCurrentDirectory();
            }
            // Writes one log file per calendar day in LogDir, named mdb.upgrade.<yyyy-MM-dd>.log,
            // so runs on the same day share a file.
            LogFile Log = new LogFile(String.Format("{0}\\mdb.upgrade.", LogDir) + dt.ToString("yyyy-MM-dd") + ".log",
                options.VODBName,
                options.DWDBName,
                options.REPDBName,
                options.ARCHIVEDBName,
                options.MdbFileName);

            // Must be set before the version ids are read so that lookup errors reach the log.
            options.mLogFile = Log;

            // Reading these properties runs the MDB queries. A 0 means the version was not found
            // or the lookup failed.
            int srcVers = options.SourceVersionId;
            int tgtVers = options.TargetVersionId;

            if (srcVers == 0 || tgtVers == 0)
            {
                if (srcVers == 0)
                    Log.AddError("unknown source version " + options.SourceVersionNum);
                if (tgtVers == 0)
                    Log.AddError("unknown target version " + options.TargetVersionNum);
                return UNKNOWN_VERSION;
            }

            Upgrade up = new Upgrade(options.SQLServerNm, options.VODBName, options.DWDBName, options.REPDBName, options.ARCHIVEDBName, options.ARCHIVEWAREHOUSEDBName, SERVER, options.User, options.Passwd, "", Log, DESTCON, srcVers, tgtVers, null);

            // The customer check runs only when no CustId was given, since the option defaults to
            // 0. Any non-empty message aborts with DIFFERENT_CUSTOMER.
            if (options.CustId == 0)
            {
                string strErr = up.checkCustomer();
                if (strErr.Length > 0)
                {
                    Log.AddError(strErr);
                    return DIFFERENT_CUSTOMER;
                }
            }

            up.ignoreGitHash = options.IgnoreGitHash;

            if (!string.IsNullOrEmpty(options.DBSnapshotFolder))
            {
                // Normalises the folder to end with a backslash before it is handed to Upgrade.
                if (!options.DBSnapshotFolder.EndsWith("\\"))
                {
                    options.DBSnapshotFolder += "\\";
                }
                if (!up.CreateDBSnapShot(options.DBSnapshotFolder))
                    return -1;
            }

            // Called even without a snapshot folder, in which case null or an empty string is
            // passed.
            up.GetSnapshotDB(options.VODBName, options.DBSnapshotFolder);

            up.Run();

            bool bResult = up.bResult;
            // With a snapshot folder, a failed run reverts the snapshot and a successful one
            // deletes it. Without a folder neither step runs.
            if (!bResult && !string.IsNullOrEmpty(options.DBSnapshotFolder))
            {
                up.RevertDBSnapShot();
            }

            if (bResult && !string.IsNullOrEmpty(options.DBSnapshotFolder))
            {
                up.DeleteDBSnapShot();
            }
            if (!bResult)
                return -1;
            return 0;
        }
    }
}
