// Stand-in for the point-of-sale host's database provider: the base class of the plug-in's
// DBHelper, handing out connections to the host's SQLite database.
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace InvPlusDBProvider
{
    public class DBHelperInvPlus
    {
        public virtual string? ConnectionString => null;

        public string? DBCompanyNamePath { get; set; }

        /// <summary>
        /// A new connection on ConnectionString, not yet opened.
        /// </summary>
        public DbConnection GetNewConnection()
        {
            return new SqliteConnection(ConnectionString);
        }
    }
}
