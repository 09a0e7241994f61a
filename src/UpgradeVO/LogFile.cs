/*
 * Appends lines to one text file, which File.AppendAllText creates if it is missing and opens and
 * closes on each write. The constructor writes a timestamped header naming the databases and the
 * MDB, and AddError adds timestamped ERROR lines.
 */
using System;
using System.IO;

namespace IxtaLor.VitalObjects.UpgradeVO
{
    public class LogFile
    {
        private string _fileName;

        public LogFile(string fileName, string voDBName, string dwDBName, string repDBName, string archiveDBName, string mdbFileName)
        {
            // Backslashes become the platform separator, so a Windows-style path also works
            // elsewhere.
            _fileName = fileName.Replace('\\', Path.DirectorySeparatorChar);
            AddInfo(String.Format("{0:yyyy-MM-dd HH:mm:ss} upgrade of VO {1}, DW {2}, REP {3}, ARCHIVE {4} with MDB {5}", DateTime.Now, voDBName, dwDBName, repDBName, archiveDBName, mdbFileName));
        }

        public void AddError(string text)
        {
            AddInfo(String.Format("{0:yyyy-MM-dd HH:mm:ss} ERROR {1}", DateTime.Now, text));
        }

        public void AddInfo(string text)
        {
            File.AppendAllText(_fileName, text + Environment.NewLine);
        }
    }
}
