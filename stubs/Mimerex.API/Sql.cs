// Stand-in for the maker's Mimerex.API library: runs the replacement's SQL on the program's connection.
using System;
using System.Data;
using Mimerex.API.Setting;

namespace Mimerex.API
{
    internal static class Sql
    {
        /// <summary>
        /// A command on the configured connection, inside its transaction when there is one;
        /// nameValues holds parameter names and values in turn.
        /// </summary>
        internal static IDbCommand Command(string text, params object[] nameValues)
        {
            IDbCommand cmd = ProviderSetting.ConnectionProvider.GetDbConnection().CreateCommand();
            cmd.Transaction = ProviderSetting.ConnectionProvider.GetDbTransaction();
            cmd.CommandText = text;
            for (int i = 0; i < nameValues.Length; i += 2)
            {
                IDbDataParameter p = cmd.CreateParameter();
                p.ParameterName = (string)nameValues[i];
                p.Value = nameValues[i + 1] ?? DBNull.Value;
                cmd.Parameters.Add(p);
            }
            return cmd;
        }

        /// <summary>
        /// The first column of the first row as an int; null when there is no row or it is NULL.
        /// </summary>
        internal static int? Scalar(string text, params object[] nameValues)
        {
            using IDbCommand cmd = Command(text, nameValues);
            object value = cmd.ExecuteScalar();
            return value == null || value == DBNull.Value ? null : Convert.ToInt32(value);
        }

        internal static int NonQuery(string text, params object[] nameValues)
        {
            using IDbCommand cmd = Command(text, nameValues);
            return cmd.ExecuteNonQuery();
        }
    }
}
