// Stand-in for SQL Server: runs T-SQL on SQLite. ScriptDom parses each batch; plain statements go to
// SQLite with TOP made into LIMIT, the rest (variables, IF, EXEC, OUTPUT INTO, procedures) is done here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    internal class SqlError : Exception
    {
        public SqlError(string message) : base(message) { }
    }

    internal class Executor
    {
        /// <summary>
        /// Procedures are kept for the whole process by bare name and are shared by every database
        /// file opened, whereas SQL Server keeps them per database and schema.
        /// </summary>
        private static readonly Dictionary<string, CreateProcedureStatement> Procedures =
            new Dictionary<string, CreateProcedureStatement>(StringComparer.OrdinalIgnoreCase);

        private readonly SqliteConnection _db;
        private readonly SqliteTransaction _transaction;
        private readonly TokenWriter _w;
        private readonly List<string> _tempTables = new List<string>();

        private class Scope
        {
            public readonly Dictionary<string, object> Variables;
            public readonly Dictionary<string, string> Tables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            public Scope(Dictionary<string, object> variables)
            {
                Variables = new Dictionary<string, object>(variables, StringComparer.OrdinalIgnoreCase);
            }
        }

        public Executor(SqliteConnection db, SqliteTransaction transaction, TokenWriter w)
        {
            _db = db;
            _transaction = transaction;
            _w = w;
        }

        public static string FormatDate(DateTime d) => d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);

        public static void RegisterProcedures(string script)
        {
            foreach (CreateProcedureStatement p in Parse(script).OfType<CreateProcedureStatement>())
                Register(p);
        }

        private static void Register(CreateProcedureStatement p)
        {
            // A second CREATE PROCEDURE with the same name replaces the first here, where SQL
            // Server refuses it because the object already exists.
            lock (Procedures)
                Procedures[p.ProcedureReference.Name.BaseIdentifier.Value] = p;
        }

        private static IEnumerable<TSqlStatement> Parse(string sql)
        {
            TSqlFragment script = new TSql160Parser(true).Parse(new StringReader(sql), out IList<ParseError> errors);
            if (errors.Count > 0)
                throw new SqlError(string.Format("Incorrect syntax at line {0}: {1}", errors[0].Line, errors[0].Message));
            return ((TSqlScript)script).Batches.SelectMany(b => b.Statements).ToList();
        }

        /// <summary>
        /// Runs the batch, writing its results; true when a statement failed, after writing the error.
        /// </summary>
        public bool Run(string sql, Dictionary<string, object> parameters) => Run(sql, parameters, out _);

        public bool Run(string sql, Dictionary<string, object> parameters, out string error)
        {
            error = null;
            try
            {
                Scope scope = new Scope(parameters);
                // Any statement that fails ends the whole batch here, whereas SQL Server goes on
                // after many statement-level errors, such as a key violation, unless XACT_ABORT is
                // on.
                foreach (TSqlStatement statement in Parse(sql))
                    Exec(statement, scope);
                return false;
            }
            catch (Exception ex) when (ex is SqliteException || ex is SqlError)
            {
                error = ex.Message;
                _w.Error(ex.Message);
                return true;
            }
            finally
            {
                foreach (string table in _tempTables)
                    using (SqliteCommand drop = NewCommand("DROP TABLE IF EXISTS " + table))
                        drop.ExecuteNonQuery();
            }
        }

        private void Exec(TSqlStatement statement, Scope scope)
        {
            switch (statement)
            {
                case DeclareVariableStatement declare:
                    foreach (DeclareVariableElement v in declare.Declarations)
                        scope.Variables[v.VariableName.Value] = v.Value == null ? DBNull.Value : Eval(v.Value, scope);
                    break;
                case DeclareTableVariableStatement declare:
                    {
                        string name = declare.Body.VariableName.Value;
                        string table = "tv" + _tempTables.Count + "_" + name.TrimStart('@');
                        string columns = string.Join(", ", declare.Body.Definition.ColumnDefinitions.Select(c => c.ColumnIdentifier.Value + " " + Text(c.DataType)));
                        _tempTables.Add(table);
                        using (SqliteCommand create = NewCommand("CREATE TEMP TABLE " + table + " (" + columns + ")"))
                            create.ExecuteNonQuery();
                        scope.Tables[name] = table;
                        break;
                    }
                case IfStatement ifStatement:
                    using (SqliteCommand test = Command(ifStatement.Predicate, scope, "SELECT CASE WHEN ", " THEN 1 ELSE 0 END"))
                    {
                        if (Convert.ToInt64(test.ExecuteScalar()) == 1)
                            Exec(ifStatement.ThenStatement, scope);
                        else if (ifStatement.ElseStatement != null)
                            Exec(ifStatement.ElseStatement, scope);
                    }
                    break;
                case BeginEndBlockStatement block:
                    foreach (TSqlStatement s in block.StatementList.Statements)
                        Exec(s, scope);
                    break;
                case ExecuteStatement execute:
                    Call(execute, scope);
                    break;
                case CreateProcedureStatement procedure:
                    Register(procedure);
                    break;
                case SelectStatement select when select.QueryExpression is QuerySpecification query && query.SelectElements.All(e => e is SelectSetVariable):
                    using (SqliteCommand cmd = Command(select, scope))
                    using (SqliteDataReader rd = cmd.ExecuteReader())
                        while (rd.Read())
                            for (int i = 0; i < rd.FieldCount; i++)
                                scope.Variables[((SelectSetVariable)query.SelectElements[i]).Variable.Name] = rd.GetValue(i);
                    break;
                case InsertStatement insert when insert.InsertSpecification.OutputIntoClause != null:
                    OutputInto(insert, scope);
                    break;
                default:
                    Plain(statement, scope);
                    break;
            }
        }

        /// <summary>
        /// A statement that SQLite runs as it is: its rows go out as a result set, and an INSERT,
        /// UPDATE or DELETE reports the rows that it changed.
        /// </summary>
        private void Plain(TSqlStatement statement, Scope scope)
        {
            using SqliteCommand cmd = Command(statement, scope);
            using SqliteDataReader rd = cmd.ExecuteReader();
            if (rd.FieldCount > 0)
            {
                int rows = WriteResult(rd);
                _w.Done(TokenWriter.DoneInProcToken, TokenWriter.DoneMore | TokenWriter.DoneCount, TokenWriter.CurCmdSelect, rows);
                return;
            }
            ushort curCmd = statement switch
            {
                InsertStatement => TokenWriter.CurCmdInsert,
                UpdateStatement => TokenWriter.CurCmdUpdate,
                DeleteStatement => TokenWriter.CurCmdDelete,
                _ => 0,
            };
            if (curCmd != 0)
                _w.Done(TokenWriter.DoneInProcToken, TokenWriter.DoneMore | TokenWriter.DoneCount, curCmd, rd.RecordsAffected);
        }

        private int WriteResult(SqliteDataReader rd)
        {
            string[] names = Enumerable.Range(0, rd.FieldCount).Select(rd.GetName).ToArray();
            string[] declared = Enumerable.Range(0, rd.FieldCount).Select(rd.GetDataTypeName).ToArray();
            List<object[]> rows = ReadRows(rd);
            ColumnType[] types = Enumerable.Range(0, names.Length).Select(i => TokenWriter.TypeFor(declared[i], rows.Select(r => r[i]))).ToArray();
            _w.ResultSet(names, types, rows);
            return rows.Count;
        }

        private static List<object[]> ReadRows(SqliteDataReader rd)
        {
            List<object[]> rows = new List<object[]>();
            while (rd.Read())
            {
                object[] row = new object[rd.FieldCount];
                rd.GetValues(row);
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// INSERT ... OUTPUT inserted.col INTO @table: SQLite's RETURNING gives the rows for the table variable.
        /// </summary>
        private void OutputInto(InsertStatement insert, Scope scope)
        {
            OutputIntoClause output = insert.InsertSpecification.OutputIntoClause;
            string[] columns = output.SelectColumns.Cast<SelectScalarExpression>()
                .Select(c => ((ColumnReferenceExpression)c.Expression).MultiPartIdentifier.Identifiers.Last().Value).ToArray();
            // Only a table variable declared in the batch can take the OUTPUT rows, where SQL
            // Server also accepts a table, and each output column must be a plain column
            // reference.
            string target = scope.Tables[((VariableTableReference)output.IntoTable).Variable.Name];
            List<object[]> rows;
            using (SqliteCommand cmd = Command(insert, scope, "", " RETURNING " + string.Join(", ", columns), output))
            using (SqliteDataReader rd = cmd.ExecuteReader())
                rows = ReadRows(rd);
            foreach (object[] row in rows)
                using (SqliteCommand add = NewCommand("INSERT INTO " + target + " VALUES (" + string.Join(", ", row.Select((_, i) => "$p" + i)) + ")"))
                {
                    for (int i = 0; i < row.Length; i++)
                        add.Parameters.AddWithValue("$p" + i, row[i]);
                    add.ExecuteNonQuery();
                }
            _w.Done(TokenWriter.DoneInProcToken, TokenWriter.DoneMore | TokenWriter.DoneCount, TokenWriter.CurCmdInsert, rows.Count);
        }

        private void Call(ExecuteStatement execute, Scope scope)
        {
            ExecutableProcedureReference call = (ExecutableProcedureReference)execute.ExecuteSpecification.ExecutableEntity;
            string name = call.ProcedureReference.ProcedureReference.Name.BaseIdentifier.Value;
            CreateProcedureStatement procedure;
            lock (Procedures)
                if (!Procedures.TryGetValue(name, out procedure))
                    throw new SqlError(string.Format("Could not find stored procedure '{0}'.", name));

            // A parameter without a default that the call leaves out becomes NULL here, where SQL
            // Server refuses the call. Values set inside the procedure are never copied back, so
            // OUTPUT parameters return nothing.
            Scope inner = new Scope(new Dictionary<string, object>());
            foreach (ProcedureParameter p in procedure.Parameters)
                inner.Variables[p.VariableName.Value] = p.Value == null ? DBNull.Value : Eval(p.Value, scope);
            for (int i = 0; i < call.Parameters.Count; i++)
            {
                string target = call.Parameters[i].Variable?.Name ?? procedure.Parameters[i].VariableName.Value;
                inner.Variables[target] = Eval(call.Parameters[i].ParameterValue, scope);
            }
            foreach (TSqlStatement s in procedure.StatementList.Statements)
                Exec(s, inner);
        }

        private object Eval(ScalarExpression expression, Scope scope)
        {
            using SqliteCommand cmd = Command(expression, scope, "SELECT ");
            return cmd.ExecuteScalar() ?? DBNull.Value;
        }

        private SqliteCommand NewCommand(string text)
        {
            SqliteCommand cmd = _db.CreateCommand();
            cmd.Transaction = _transaction;
            cmd.CommandText = text;
            return cmd;
        }

        private static string Text(TSqlFragment f)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = f.FirstTokenIndex; i <= f.LastTokenIndex; i++)
                sb.Append(f.ScriptTokenStream[i].Text);
            return sb.ToString();
        }

        /// <summary>
        /// The fragment as SQLite's SQL, its variables bound as parameters; the omitted fragment's
        /// tokens are left out.
        /// </summary>
        private SqliteCommand Command(TSqlFragment f, Scope scope, string prefix = "", string suffix = "", TSqlFragment omit = null)
        {
            Rewriter rewriter = new Rewriter();
            f.Accept(rewriter);
            if (omit != null)
                rewriter.Omit(omit.FirstTokenIndex, omit.LastTokenIndex);

            SqliteCommand cmd = NewCommand(null);
            IList<TSqlParserToken> tokens = f.ScriptTokenStream;
            int last = f.LastTokenIndex;
            while (last > f.FirstTokenIndex && (tokens[last].TokenType == TSqlTokenType.Semicolon || tokens[last].TokenType == TSqlTokenType.WhiteSpace))
                last--;
            StringBuilder sb = new StringBuilder(prefix);
            for (int i = f.FirstTokenIndex; i <= last; i++)
            {
                TSqlParserToken t = tokens[i];
                if (!rewriter.Replace.TryGetValue(i, out string text))
                {
                    if (t.TokenType == TSqlTokenType.Variable)
                        text = scope.Tables.TryGetValue(t.Text, out string table) ? table : Bind(cmd, t.Text, scope);
                    else if (t.TokenType == TSqlTokenType.UnicodeStringLiteral)
                        text = t.Text.Substring(1);
                    else
                        text = t.Text;
                }
                sb.Append(text);
                if (rewriter.After.TryGetValue(i, out string after))
                    sb.Append(after);
            }
            cmd.CommandText = sb.Append(suffix).ToString();
            return cmd;
        }

        private static string Bind(SqliteCommand cmd, string name, Scope scope)
        {
            if (!scope.Variables.TryGetValue(name, out object value))
                throw new SqlError(string.Format("Must declare the scalar variable \"{0}\".", name));
            if (!cmd.Parameters.Contains(name))
                cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
            return name;
        }

        /// <summary>
        /// Finds what SQLite writes otherwise: TOP n becomes LIMIT n, SELECT @v = expr becomes
        /// SELECT expr, an IDENTITY column becomes SQLite's INTEGER PRIMARY KEY, and a text column
        /// gets COLLATE NOCASE.
        /// </summary>
        private class Rewriter : TSqlFragmentVisitor
        {
            /// <summary>Text columns compare as SQL Server's default, case-insensitive collation does.</summary>
            private static readonly SqlDataTypeOption[] CaseInsensitive =
            {
                SqlDataTypeOption.Char, SqlDataTypeOption.VarChar, SqlDataTypeOption.Text,
                SqlDataTypeOption.NChar, SqlDataTypeOption.NVarChar, SqlDataTypeOption.NText,
            };
            public readonly Dictionary<int, string> Replace = new Dictionary<int, string>();
            public readonly Dictionary<int, string> After = new Dictionary<int, string>();

            public void Omit(int first, int last)
            {
                for (int i = first; i <= last; i++)
                    Replace[i] = "";
            }

            public override void Visit(QuerySpecification node)
            {
                if (node.TopRowFilter == null)
                    return;
                // PERCENT and WITH TIES are dropped, so TOP 10 PERCENT gives ten rows. TOP in
                // UPDATE or DELETE is not visited and reaches SQLite unchanged.
                Omit(node.TopRowFilter.FirstTokenIndex, node.TopRowFilter.LastTokenIndex);
                int last = Math.Max(node.LastTokenIndex, node.OrderByClause?.LastTokenIndex ?? -1);
                After[last] = (After.TryGetValue(last, out string a) ? a : "") + " LIMIT " + Text(node.TopRowFilter.Expression);
            }

            public override void Visit(SelectSetVariable node)
            {
                Omit(node.FirstTokenIndex, node.Expression.FirstTokenIndex - 1);
            }

            public override void Visit(ColumnDefinition node)
            {
                // NOCASE folds only ASCII letters, so é and É still differ, whereas SQL Server's
                // case-insensitive collations match them.
                if (node.DataType is SqlDataTypeReference type && CaseInsensitive.Contains(type.SqlDataTypeOption) && node.Collation == null)
                    After[node.DataType.LastTokenIndex] = " COLLATE NOCASE";
                if (node.IdentityOptions == null)
                    return;
                // IDENTITY's seed and increment are dropped. As an INTEGER PRIMARY KEY, the column
                // gets SQLite's largest rowid plus one, so IDENTITY(100,10) starts at 1 and the id
                // of a deleted last row comes back. If the script does not make the column the
                // primary key, SQLite leaves it NULL.
                Omit(node.IdentityOptions.FirstTokenIndex, node.IdentityOptions.LastTokenIndex);
                Omit(node.DataType.FirstTokenIndex, node.DataType.LastTokenIndex);
                Replace[node.DataType.FirstTokenIndex] = "INTEGER";
            }
        }
    }
}
