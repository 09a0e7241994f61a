/*
 * Upgrades a set of databases by running SQL scripts stored in an MDB, then records the target
 * version in the VO database. Every query goes through Execute, which opens a fresh OLE DB
 * connection to the MDB or, after filling the %DB% placeholder, to one named database. The
 * snapshot methods share the name set by GetSnapshotDB, so CreateDBSnapShot or GetSnapshotDB must
 * run before RevertDBSnapShot or DeleteDBSnapShot. Run logs its failures rather than throwing and
 * reports success only through bResult.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.OleDb;

namespace IxtaLor.VitalObjects.UpgradeVO
{
    public class Upgrade
    {
        /// <summary>
        /// Any non-empty value skips Run's check for an earlier upgrade with the same git hash.
        /// </summary>
        public string ignoreGitHash;
        /// <summary>
        /// Run sets this to false at its start and to true only after every script and the version
        /// insert have succeeded.
        /// </summary>
        public bool bResult;

        /// <summary>
        /// mDBCon is a connection string template whose %DB% Execute replaces per call;
        /// mSnapshotName and mSnapshotFile come from GetSnapshotDB.
        /// </summary>
        private string mVODBName, mDBCon, mMdbCon, mSnapshotName, mSnapshotFile;
        /// <summary>
        /// Maps the DBName column of MDB scripts to real database names; an unknown key ends Run
        /// through its outer catch.
        /// </summary>
        private Dictionary<string, string> mDBNames;
        private LogFile mLog;
        private int mSrcVers, mTgtVers;
        /// <summary>
        /// Optional; when null, no progress is reported.
        /// </summary>
        private BackgroundWorker mWorker;

        public Upgrade(string server, string voDBName, string dwDBName, string repDBName, string archiveDBName, string archiveWarehouseDBName,
            string serverCon, string user, string passwd, string provider, LogFile log, string mdbCon, int srcVers, int tgtVers, BackgroundWorker worker)
        {
            mVODBName = voDBName;
            mDBNames = new Dictionary<string, string> { { "VO", voDBName }, { "DW", dwDBName }, { "REP", repDBName }, { "ARCHIVE", archiveDBName }, { "ARCHIVEWAREHOUSE", archiveWarehouseDBName } };
            // A missing provider defaults to SQLOLEDB; %S% becomes the server, and any %DB% is
            // left for Execute.
            mDBCon = String.Format("Provider={0};{1};User ID={2};Password={3}", String.IsNullOrEmpty(provider) ? "SQLOLEDB" : provider, serverCon.Replace("%S%", server), user, passwd);
            mLog = log;
            mMdbCon = mdbCon;
            mSrcVers = srcVers;
            mTgtVers = tgtVers;
            mWorker = worker;
        }

        /// <summary>
        /// Binds values in order to the ? placeholders. With columns 0 it runs a non-query and
        /// returns an empty list; otherwise it returns one array per row holding the first columns
        /// values. The connection is closed even when the command throws, and the exception still
        /// reaches the caller.
        /// </summary>
        List<object[]> Execute(string db, string sql, int columns, params object[] values)
        {
            List<object[]> rows = new List<object[]>();
            OleDbConnection connection = new OleDbConnection(db == null ? mMdbCon : mDBCon.Replace("%DB%", db));
            try
            {
                connection.Open();
                OleDbCommand command = new OleDbCommand();
                // 120 seconds; a script running longer raises a timeout error.
                command.CommandTimeout = 120;
                command.Connection = connection;
                command.CommandText = sql;
                foreach (object value in values)
                    command.Parameters.AddWithValue("?", value);

                if (columns == 0)
                {
                    command.ExecuteNonQuery();
                    return rows;
                }
                OleDbDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    object[] row = new object[columns];
                    for (int i = 0; i < columns; i++)
                        row[i] = reader.GetValue(i);
                    rows.Add(row);
                }
                reader.Close();
                return rows;
            }
            finally
            {
                connection.Close();
            }
        }

        /// <summary>
        /// Returns an empty string when the first CustId row of the MDB and of VO match, and
        /// otherwise a message. An empty customer table makes [0] throw, which gives the
        /// unable-to-read message.
        /// </summary>
        public string checkCustomer()
        {
            try
            {
                object mdbCustomer = Execute(null, "SELECT CustId FROM customer", 1)[0][0];
                object voCustomer = Execute(mVODBName, "SELECT CustId FROM customer", 1)[0][0];
                // Convert.ToInt32 compares by value, so an integer 7 and a string "7" count as
                // equal.
                if (Convert.ToInt32(mdbCustomer) == Convert.ToInt32(voCustomer))
                    return "";
                return String.Format("MDB customer {0} differs from customer {1} of {2}", mdbCustomer, voCustomer, mVODBName);
            }
            catch (Exception ex)
            {
                return String.Format("unable to read the customer of the MDB and {0}, err: {1}", mVODBName, ex.Message);
            }
        }

        public void Run()
        {
            bResult = false;
            try
            {
                // [0] throws when mTgtVers is not a VersionId in the MDB; target then holds
                // VersionNum and GitHash.
                object[] target = Execute(null, "SELECT VersionNum, GitHash FROM version WHERE VersionId = ?", 2, mTgtVers)[0];
                // A version row with the target's git hash means VO already holds this MDB's
                // upgrade.
                if (String.IsNullOrEmpty(ignoreGitHash) && Execute(mVODBName, "SELECT VersionId FROM version WHERE GitHash = ?", 1, target[1]).Count > 0)
                {
                    mLog.AddError(String.Format("{0} was previously upgraded with this MDB, git hash {1}", mVODBName, target[1]));
                    return;
                }

                // The range excludes the source and includes the target: with source 1 and target
                // 3, the scripts of versions 2 and 3 run, in ScriptId order.
                List<object[]> scripts = Execute(null, "SELECT ScriptId, DBName, Script FROM script WHERE VersionId > ? AND VersionId <= ? ORDER BY ScriptId", 3, mSrcVers, mTgtVers);
                for (int i = 0; i < scripts.Count; i++)
                {
                    string db = mDBNames[(string)scripts[i][1]];
                    mLog.AddInfo(String.Format("script {0} on {1}", scripts[i][0], db));
                    try
                    {
                        Execute(db, (string)scripts[i][2], 0);
                    }
                    catch (Exception ex)
                    {
                        // Stops at the first failed script; scripts already run stay applied, and
                        // only a VO snapshot can undo them.
                        mLog.AddError(String.Format("script {0} failed on {1}, err: {2}", scripts[i][0], db, ex.Message));
                        return;
                    }
                    if (mWorker != null)
                        mWorker.ReportProgress((i + 1) * 100 / scripts.Count);
                }

                // The version is recorded only after all scripts succeed, so a failed run leaves
                // no version row and the git hash check will not refuse a rerun.
                Execute(mVODBName, "INSERT INTO version (VersionId, VersionNum, GitHash) VALUES (?, ?, ?)", 0, mTgtVers, target[0], target[1]);
                bResult = true;
            }
            catch (Exception ex)
            {
                mLog.AddError(String.Format("upgrade of {0} failed, err: {1}", mVODBName, ex.Message));
            }
        }

        /// <summary>
        /// folder is concatenated as given, so it needs a trailing separator: db VO and folder
        /// snaps/ give VO_snapshot and snaps/VO_snapshot.ss.
        /// </summary>
        public void GetSnapshotDB(string db, string folder)
        {
            mSnapshotName = db + "_snapshot";
            mSnapshotFile = folder + mSnapshotName + ".ss";
        }

        /// <summary>
        /// Runs sql against the master database and returns success as a bool, logging the error
        /// instead of throwing.
        /// </summary>
        bool OnMaster(string sql)
        {
            try
            {
                Execute("master", sql, 0);
                return true;
            }
            catch (Exception ex)
            {
                mLog.AddError(String.Format("snapshot {0}: {1} failed, err: {2}", mSnapshotName, sql, ex.Message));
                return false;
            }
        }

        public bool CreateDBSnapShot(string folder)
        {
            GetSnapshotDB(mVODBName, folder);
            // The VO database name also serves as the logical data file name.
            return OnMaster(String.Format("CREATE DATABASE [{0}] ON (NAME = [{1}], FILENAME = '{2}') AS SNAPSHOT OF [{1}]", mSnapshotName, mVODBName, mSnapshotFile));
        }

        public void RevertDBSnapShot()
        {
            // The snapshot is dropped only if the restore succeeded; a failed restore leaves it in
            // place.
            if (OnMaster(String.Format("RESTORE DATABASE [{0}] FROM DATABASE_SNAPSHOT = '{1}'", mVODBName, mSnapshotName)))
                DeleteDBSnapShot();
        }

        public void DeleteDBSnapShot()
        {
            OnMaster(String.Format("DROP DATABASE [{0}]", mSnapshotName));
        }
    }
}
