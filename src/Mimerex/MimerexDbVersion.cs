using Microsoft.Data.SqlClient;

namespace Mimerex
{
    /// <summary>
    /// Checks that the database is of the version that this program supports.
    /// </summary>
    public static class MimerexDbVersion
    {
        public const string SupportedVersion = "7.3";

        /// <summary>
        /// Reads the version row of the database; false, with the message to show, when the
        /// database holds no version or another one.
        /// </summary>
        public static bool CheckDbVersion(SqlConnection conn, out string message)
        {
            using SqlCommand cmd = new SqlCommand("select top 1 txtVersion from tblDbVersion order by intDbVersionId desc", conn);
            string version = cmd.ExecuteScalar() as string;
            if (version != SupportedVersion)
            {
                message = string.Format("Error: Unsupported MIMEREX database version '{0}', this program needs version '{1}'.", version, SupportedVersion);
                return false;
            }
            message = null;
            return true;
        }
    }
}
