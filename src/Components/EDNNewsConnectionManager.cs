/*
 * Opens connections from the host's SiteSqlServer connection string and builds the prefix that
 * every table name in the module's SQL starts with. Callers own the returned connection and
 * dispose it.
 */
using System.Configuration;
using System.Data.SqlClient;

namespace EvriRen.Modules.LanraVexNews
{
    /// <summary>
    /// Connections to the news database: the host's SiteSqlServer connection string, owner and object qualifier.
    /// </summary>
    public static class EDNNewsConnectionManager
    {
        public static SqlConnection GetDBConnection()
        {
            var connection = new SqlConnection(ConfigurationManager.ConnectionStrings["SiteSqlServer"].ConnectionString);
            // The connection is returned already open, so callers execute commands at once and
            // must dispose it.
            connection.Open();
            return connection;
        }

        public static string GetOwnerAndQualifier()
        {
            string owner = ConfigurationManager.AppSettings["databaseOwner"] ?? "dbo";
            string qualifier = ConfigurationManager.AppSettings["objectQualifier"] ?? string.Empty;
            // Separators are added only when missing, so owner "dbo" with qualifier "dnn" gives
            // "dbo.dnn_", as do "dbo." and "dnn_". An empty configured owner leaves only the
            // qualifier.
            if (owner != string.Empty && !owner.EndsWith("."))
                owner += ".";
            if (qualifier != string.Empty && !qualifier.EndsWith("_"))
                qualifier += "_";
            return owner + qualifier;
        }
    }
}
