/*
 * Holds one static SQL Server connection and looks up node ids of computers and users by name.
 * ConString must be assigned before either lookup, since that assignment opens the connection both
 * queries run on. Each lookup reports a single match as its id, several as -1 and none as 0.
 */
using Microsoft.Data.SqlClient;
using System.Data;

namespace Mimerex.ImportLic
{
    static class Db
    {
        private static SqlConnection Con = null;

        public static string ConString
        {
            set
            { 
                // Only the first assignment creates and opens a connection; later ones are
                // ignored, even with a different string.
                if (Con == null)
                { 
                    Con = new SqlConnection(value);
                    Con.Open();
                }
            }
        }

        /// <summary>
        /// Identifikátor počítače v tabulce tblNode podle zadaného názvu; -1 při více shodách, 0 pokud neexistuje.
        /// </summary>
        internal static int GetComputerNodeId(string hostname)
        {
            using SqlCommand cmd = new SqlCommand()
            {
                Connection = Con,
                CommandText = @"select
	min(n.intNodeId) NodeId,
	count(1) cnt
from tblNode n
	join tblClass c on c.intClassId=n.lintClassId and c.bComputer=1
	join tblProperty p on p.lintNodeId=n.intNodeId
	join tblKind k on k.intKindId=p.lintKindId and k.intKindCode=3
where n.IsActive = 1
	and lower(p.txtValue)=lower(@computer)
group by p.txtValue"
            };
            // The name is passed as a parameter and compared case-insensitively through lower() on
            // both sides.
            cmd.Parameters.Add("computer", SqlDbType.NVarChar, 255).Value = hostname;

            using SqlDataReader reader = cmd.ExecuteReader();
            // Groups are per distinct stored text and only the first row is read: count 1 returns
            // that node id, count 2 (two active nodes with the same text) returns -1, and no row
            // returns 0.
            if (reader.Read())
                return ((reader["cnt"] as int?) == 1) ? ((reader["NodeId"] as int?) ?? 0) : -1;
            else
                return 0;
        }

        /// <summary>
        /// Identifikátor uživatele v tabulce tblNode podle zadaného jména; -1 při více shodách, 0 pokud neexistuje.
        /// </summary>
        internal static int GetUserNodeId(string userName)
        {
            using SqlCommand cmd = new SqlCommand()
            {
                Connection = Con,
                CommandText = @"select
	min(n.intNodeId) NodeId,
	count(1) cnt
from tblNode n
	join tblProperty p on p.lintNodeId=n.intNodeId
	join tblKind k on k.intKindId=p.lintKindId and k.intKindCode=5
where n.IsActive = 1
	and n.lintClassId=7
	and lower(p.txtValue)=lower(@user)
group by p.txtValue"
            };
            cmd.Parameters.Add("user", SqlDbType.NVarChar, 255).Value = userName;

            using SqlDataReader reader = cmd.ExecuteReader();
            // Same result rule as the computer lookup, applied to this query's matches.
            if (reader.Read())
                return ((reader["cnt"] as int?) == 1) ? ((reader["NodeId"] as int?) ?? 0) : -1;
            else
                return 0;
        }
    }
}
