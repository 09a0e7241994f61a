// Stand-in for System.Data.OleDb (Windows only) and SQL Server, through Microsoft.Data.Sqlite: the MDB
// "Data Source=F" is the SQLite file F, database D on server S the file S/D, a snapshot a copy of it.
using Microsoft.Data.Sqlite;
using System.Data.Common;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Data.OleDb
{
    public class OleDbConnection : SqliteConnection
    {
        internal string Server;

        public OleDbConnection(string connectionString)
        {
            DbConnectionStringBuilder parts = new DbConnectionStringBuilder { ConnectionString = connectionString };
            SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder { Pooling = false, Mode = SqliteOpenMode.ReadWrite };
            if (parts.ContainsKey("Data Source"))
            {
                builder.DataSource = (string)parts["Data Source"];
            }
            else
            {
                Server = (string)parts["SERVER"];
                builder.DataSource = Path.Combine(Server, (string)parts["DATABASE"]);
                builder.Mode = SqliteOpenMode.ReadWriteCreate;
            }
            ConnectionString = builder.ToString();
        }
    }

    public class OleDbCommand : SqliteCommand
    {
        public new OleDbDataReader ExecuteReader()
        {
            return new OleDbDataReader(Positional().ExecuteReader());
        }

        /// <summary>
        /// Unlike OleDb, which passes SQL to the provider, this stub turns CREATE, RESTORE and DROP
        /// DATABASE snapshot statements into file copies and deletes.
        /// </summary>
        public new int ExecuteNonQuery()
        {
            Match match = Regex.Match(CommandText, @"^(CREATE|RESTORE|DROP) DATABASE \[(.+?)\](.*SNAPSHOT(?: OF \[| = ')(.+?)['\]])?", RegexOptions.Singleline);
            if (!match.Success)
                return Positional().ExecuteNonQuery();
            string server = ((OleDbConnection)Connection).Server;
            string database = Path.Combine(server, match.Groups[2].Value);
            if (match.Groups[1].Value == "DROP")
                File.Delete(database);
            else
                File.Copy(Path.Combine(server, match.Groups[4].Value), database, match.Groups[1].Value == "RESTORE");
            return 0;
        }

        SqliteCommand Positional()
        {
            int position = 0;
            for (int i = 0; i < Parameters.Count; i++)
                Parameters[i].ParameterName = "@p" + i;
            if (Parameters.Count > 0)
                CommandText = Regex.Replace(CommandText, @"\?", m => "@p" + position++);
            return this;
        }
    }

    public class OleDbDataReader
    {
        private SqliteDataReader _reader;

        internal OleDbDataReader(SqliteDataReader reader)
        {
            _reader = reader;
        }

        public bool Read()
        {
            return _reader.Read();
        }

        public object GetValue(int ordinal)
        {
            return _reader.GetValue(ordinal);
        }

        public void Close()
        {
            _reader.Close();
        }
    }
}
