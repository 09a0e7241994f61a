/*
 * Holds the command-line options parsed by the CommandLine library and turns the source and target
 * version numbers into numeric version ids. It does this by querying a version table in the Access
 * MDB named by MdbFileName through the Jet OLE DB provider. The id properties look up their value
 * on first read and cache it in a backing field. A result of 0 means no match or a failed lookup,
 * so a 0 is queried again on the next read. MdbFileName must be set, and mLogFile too if lookup
 * errors should be logged, before either id is read.
 */
using CommandLine;
using IxtaLor.VitalObjects.UpgradeVO;
using System;
using System.Data.OleDb;

namespace UpgradeVOConsole
{
    public class CommandArgsParser
    {
        /// <summary>
        /// Zero marks an id that has not been resolved yet. A failed lookup also yields 0, so
        /// lookups repeat until a nonzero id is cached.
        /// </summary>
        private int _targetVersionId = 0;
        private int _sourceVersionId = 0;
        public LogFile mLogFile;

        #region argvalues
        [Option('t', "TargetVersion", Required = false, HelpText = "Target Version")]
        public string TargetVersionNum { get; set; }

        [Option('s', "SourceVersion", Required = false, HelpText = "Source Version")]
        public string SourceVersionNum { get; set; }

        [Option('m', "MDBFileName", Required = true, HelpText = "MDB File Name")]
        public string MdbFileName { get; set; }

        [Option('v', "VOprimarydbname", Required = true, HelpText = "VO primary db name")]
        public string VODBName { get; set; }

        [Option('w', "VOwarehousedbname", Required = true, HelpText = "VO warehouse db name")]
        public string DWDBName { get; set; }

        [Option('r', "VOreportdbname", Required = true, HelpText = "VO report db name")]
        public string REPDBName { get; set; }

        [Option('a', "VOprimaryarchivedbname", Required = false, HelpText = "VO primary archive name")]
        public string ARCHIVEDBName { get; set; }

        [Option('b', "VOwarehousearchivedbname", Required = false, HelpText = "VO warehouse archive name")]
        public string ARCHIVEWAREHOUSEDBName { get; set; }

        [Option('u', "SQLUser", Required = true, HelpText = "SQL Login Name")]
        public string User { get; set; }

        [Option('p', "SQLPassword", Required = true, HelpText = "SQL Login Password")]
        public string Passwd { get; set; }

        [Option('d', "SQLServerName", Required = true, HelpText = "SQL Server Name")]
        public string SQLServerNm { get; set; }

        [Option('g', "IgnoreGitHash", Required = false, HelpText = "Skip check of Git Hash of MDB")]
        public string IgnoreGitHash { get; set; }

        [Option('f', "DBSnapshotFolder", Required = false, HelpText = "DB Snapshot folder")]
        public string DBSnapshotFolder { get; set; }

        [Option('e', "Trusted", Required = false, HelpText = "Use Windows Authentication")]
        public bool UseTrustedWindowsAuthentification { get; set; }

        [Option('c', "CustId", Required = false, HelpText = "Customer Id")]
        public int CustId { get; set; }

        /// <summary>
        /// Resolves TargetVersionNum on first read. When no number was given, GetVersion sorts
        /// descending, so the highest VersionId in the table becomes the target.
        /// </summary>
        public int TargetVersionId
        {
            get
            {
                if (_targetVersionId == 0)
                {
                    _targetVersionId = GetVersion(TargetVersionNum);
                }
                return _targetVersionId;
            }
            set
            {
                _targetVersionId = value;
            }
        }

        /// <summary>
        /// When no source number was given, the sort is ascending, so the lowest VersionId becomes
        /// the source. For example, with ids 3, 5 and 9 the source is 3 and the target is 9.
        /// </summary>
        public int SourceVersionId
        {
            get
            {
                if (_sourceVersionId == 0)
                {
                    _sourceVersionId = GetVersion(SourceVersionNum, "ASC");
                }
                return _sourceVersionId;
            }
            set
            {
                _sourceVersionId = value;
            }
        }


        #endregion
        #region custom

        /// <summary>
        /// Returns the VersionId from the first row read. For an empty number that is the first of
        /// all rows in the given order. Otherwise it is the lowest VersionId among rows whose
        /// VersionNum matches. Returns 0 when no row matches or when any exception is thrown.
        /// </summary>
        int GetVersion(string versionNum, string orderby = "DESC")
        {
            OleDbCommand command;
            OleDbDataReader reader;

            int id = 0;
            OleDbConnection connection = new OleDbConnection("Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + MdbFileName);
            try
            {
                connection.Open();
                command = new OleDbCommand();
                command.CommandTimeout = 120;
                command.Connection = connection;

                // orderby is placed into the SQL text as it stands, so callers pass only ASC or
                // DESC, as the two properties do.
                if (String.IsNullOrEmpty(versionNum))
                {
                    command.CommandText = String.Format("SELECT VersionId FROM version ORDER BY VersionId {0}", orderby);
                }
                else
                {
                    // OLE DB binds parameters by their position at the ? marker. The name given to
                    // AddWithValue does not take part in matching.
                    command.CommandText = "SELECT VersionId FROM version WHERE VersionNum = ? ORDER BY VersionId";
                    command.Parameters.AddWithValue("@VersionNum", versionNum);
                }


                reader = command.ExecuteReader();
                if (reader.Read())
                {
                    id = Convert.ToInt32(reader.GetValue(0));
                }

                reader.Close();
                return id;
            }
            catch (Exception ex)
            {
                // Logging is skipped while mLogFile is unset, and the caller still gets 0 either
                // way.
                if (mLogFile != null)
                    mLogFile.AddError(String.Format("unable to get version {0}, err: {1}", versionNum, ex.ToString()));
                return 0;
            }
        }

        #endregion
    }
}
