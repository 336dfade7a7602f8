// SQL Server stand-in (stubs/): runs a T-SQL batch on the connection's SQLite file. ScriptDom
// parses the batch; the engine runs its control flow (IF, BEGIN/END, DECLARE/SET, EXEC, stored
// procedures, SELECT INTO) and hands every query to SQLite through TSqlTranslator. Every result
// comes from SQLite running the statement.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace System.Data.SqlClient
{
    internal sealed class TSqlEngine
    {
        private readonly SqlConnection _connection;

        public List<DataTable> Results { get; } = new List<DataTable>();
        public int RowsAffected { get; private set; } = -1;

        public TSqlEngine(SqlConnection connection) { _connection = connection; }

        public static string VariableKey(string name) { return name.TrimStart('@').ToLowerInvariant(); }

        // The catalogue views and functions that sysobjects, sys.objects, syscolumns, OBJECT_ID
        // and OBJECTPROPERTY read, made from SQLite's own catalogue on every new connection.
        public static void Prepare(SqliteConnection db)
        {
            // Character columns compare as under SQL Server's usual collation: without case and trailing spaces.
            db.CreateCollation("TSQL", (x, y) => string.Compare(x.TrimEnd(' '), y.TrimEnd(' '), StringComparison.OrdinalIgnoreCase));
            db.CreateFunction<object, object>("__objname", name => name == null ? null : ObjectKey(name.ToString()), true);
            db.CreateFunction<string, long, long>("__objid", (name, kind) => ObjectId(name, kind), true);
            db.CreateFunction<object, object, object>("__objprop", (id, property) =>
            {
                if (id == null || property == null) return null;
                long kind = System.Convert.ToInt64(id, CultureInfo.InvariantCulture) % 8;
                // Only IsUserTable and IsProcedure are answered and every other property gives
                // NULL, unlike SQL Server's OBJECTPROPERTY, which knows many more.
                switch (property.ToString().ToLowerInvariant())
                {
                    case "isusertable": return kind == 1 ? 1L : 0L;
                    case "isprocedure": return kind == 2 ? 1L : 0L;
                    default: return null;
                }
            }, true);
            using (SqliteCommand cmd = db.CreateCommand())
            {
                // sysobjects lists only tables (U) and procedures (P), with id, name and type
                // alone, and syscolumns holds only id and name. SQL Server's catalogue also holds
                // views, constraints and many more columns.
                cmd.CommandText = @"PRAGMA journal_mode = WAL;
CREATE TABLE IF NOT EXISTS __procedures (name TEXT PRIMARY KEY COLLATE NOCASE, body TEXT NOT NULL);
CREATE TEMP VIEW sysobjects AS
  SELECT __objid(name, 1) AS id, name, 'U' AS type
  FROM main.sqlite_master
  WHERE type = 'table' AND name NOT LIKE 'sqlite!_%' ESCAPE '!' AND name NOT LIKE '!_!_%' ESCAPE '!' AND name NOT LIKE '#%'
  UNION ALL SELECT __objid(name, 2), name, 'P' FROM main.__procedures;
CREATE TEMP VIEW ""sys.objects"" AS SELECT id AS object_id, name, type FROM sysobjects;
CREATE TEMP VIEW syscolumns AS
  SELECT __objid(m.name, 1) AS id, p.name COLLATE NOCASE AS name
  FROM main.sqlite_master AS m JOIN pragma_table_info(m.name) AS p WHERE m.type = 'table';";
                cmd.ExecuteNonQuery();
            }
        }

        private static string ObjectKey(string name)
        {
            string last = name.Split('.').Last().Trim();
            return last.StartsWith("[") && last.EndsWith("]") ? last.Substring(1, last.Length - 2) : last;
        }

        // A stable object id: a hash of the name, with the kind (1 table, 2 procedure) in its low bits.
        private static long ObjectId(string name, long kind)
        {
            uint hash = 2166136261;
            foreach (char c in name.ToLowerInvariant()) hash = (hash ^ c) * 16777619;
            return (hash & 0x0FFFFFFF) * 8L + kind;
        }

        public void ExecuteBatch(string text, Dictionary<string, object> parameters)
        {
            Dictionary<string, object> variables = parameters.ToDictionary(p => p.Key, p => TypeHints.ToSqlite(p.Value));
            // Batches split by GO all run here with one variable dictionary, so a variable
            // declared before GO stays visible after it. SQL Server rejects GO in command text and
            // ends variables with their batch.
            foreach (TSqlBatch batch in Parse(text).Batches)
                foreach (TSqlStatement statement in batch.Statements)
                    Execute(statement, variables);
        }

        public void ExecuteProcedure(string name, Dictionary<string, object> parameters)
        {
            CallProcedure(ObjectKey(name), parameters.Select(p => new KeyValuePair<string, object>(p.Key, TypeHints.ToSqlite(p.Value))).ToList());
        }

        private static TSqlScript Parse(string text)
        {
            TSqlFragment script = new TSql170Parser(true).Parse(new StringReader(text), out IList<ParseError> errors);
            // Syntax errors throw InvalidOperationException here, where SqlClient throws
            // SqlException.
            if (errors.Count > 0)
                throw new InvalidOperationException(string.Format("Incorrect syntax (line {0}): {1}", errors[0].Line, errors[0].Message));
            return (TSqlScript)script;
        }

        private void Execute(TSqlStatement statement, Dictionary<string, object> variables)
        {
            switch (statement)
            {
                case BeginEndBlockStatement block:
                    foreach (TSqlStatement inner in block.StatementList.Statements) Execute(inner, variables);
                    break;
                case IfStatement test:
                    if (System.Convert.ToInt64(Evaluate("CASE WHEN " + Translate(t => t.Bool(test.Predicate), out HashSet<string> used) + " THEN 1 ELSE 0 END", used, variables)) == 1)
                        Execute(test.ThenStatement, variables);
                    else if (test.ElseStatement != null)
                        Execute(test.ElseStatement, variables);
                    break;
                case DeclareVariableStatement declare:
                    foreach (DeclareVariableElement element in declare.Declarations)
                        variables[VariableKey(element.VariableName.Value)] = element.Value == null ? DBNull.Value : Evaluate(element.Value, variables);
                    break;
                // Only plain = assignment is run. SET @x += 1 and other compound forms fall to the
                // default and throw, though SQL Server runs them.
                case SetVariableStatement set when set.AssignmentKind == AssignmentKind.Equals && set.Expression != null:
                    variables[VariableKey(set.Variable.Name)] = Evaluate(set.Expression, variables);
                    break;
                case ExecuteStatement exec:
                    Execute(exec.ExecuteSpecification, variables);
                    break;
                case CreateProcedureStatement create:
                    string body = string.Concat(Enumerable.Range(create.FirstTokenIndex, create.LastTokenIndex - create.FirstTokenIndex + 1)
                        .Select(i => create.ScriptTokenStream[i].Text));
                    NonQuery("INSERT INTO __procedures (name, body) VALUES (@name, @body)", new[] { "name", "body" },
                        new Dictionary<string, object> { ["name"] = TSqlTranslator.ObjectName(create.ProcedureReference.Name), ["body"] = body });
                    break;
                case SelectStatement select when select.Into != null:
                    SelectInto(select, variables);
                    break;
                case SelectStatement select:
                    Results.Add(Query(select, variables, out _));
                    break;
                case InsertStatement _:
                case UpdateStatement _:
                case DeleteStatement _:
                    int count = NonQuery(Translate(t => t.Statement(statement), out HashSet<string> dmlVariables), dmlVariables, variables);
                    RowsAffected = Math.Max(RowsAffected, 0) + count;
                    break;
                case CreateTableStatement create:
                    NonQuery(Translate(t => t.Statement(statement), out HashSet<string> none), none, variables);
                    Created(TSqlTranslator.ObjectName(create.SchemaObjectName));
                    break;
                // Any other statement, such as DROP TABLE, WHILE, RETURN, PRINT or SET NOCOUNT,
                // throws here, where SQL Server runs it.
                default:
                    throw TSqlTranslator.Unsupported(statement);
            }
        }

        private void Execute(ExecuteSpecification spec, Dictionary<string, object> variables)
        {
            switch (spec.ExecutableEntity)
            {
                case ExecutableProcedureReference procedure:
                    List<KeyValuePair<string, object>> arguments = procedure.Parameters
                        .Select(p => new KeyValuePair<string, object>(p.Variable == null ? null : VariableKey(p.Variable.Name), Evaluate(p.ParameterValue, variables)))
                        .ToList();
                    CallProcedure(TSqlTranslator.ObjectName(procedure.ProcedureReference.ProcedureReference.Name), arguments);
                    break;
                case ExecutableStringList strings:
                    // EXEC ('...' + @x + '...') runs the text as a batch of its own, with no variables.
                    string text = string.Concat(strings.Strings.Select(s => Evaluate(s, variables) is string part ? part : string.Empty));
                    foreach (TSqlBatch batch in Parse(text).Batches)
                        foreach (TSqlStatement statement in batch.Statements)
                            Execute(statement, new Dictionary<string, object>());
                    break;
                default:
                    throw TSqlTranslator.Unsupported(spec);
            }
        }

        private void CallProcedure(string name, List<KeyValuePair<string, object>> arguments)
        {
            object body = Scalar("SELECT body FROM __procedures WHERE name = @name", new[] { "name" }, new Dictionary<string, object> { ["name"] = name });
            if (body == null) throw new InvalidOperationException(string.Format("Could not find stored procedure '{0}'.", name));
            CreateProcedureStatement procedure = (CreateProcedureStatement)Parse((string)body).Batches[0].Statements[0];
            Dictionary<string, object> variables = new Dictionary<string, object>();
            for (int i = 0; i < procedure.Parameters.Count; i++)
            {
                ProcedureParameter parameter = procedure.Parameters[i];
                string key = VariableKey(parameter.VariableName.Value);
                // Arguments matching no parameter are ignored here, where SQL Server reports too
                // many arguments or an unknown parameter name.
                int named = arguments.FindIndex(a => a.Key == key);
                if (named >= 0) variables[key] = arguments[named].Value;
                else if (i < arguments.Count && arguments[i].Key == null) variables[key] = arguments[i].Value;
                else if (parameter.Value != null) variables[key] = Evaluate(parameter.Value, variables);
                else throw new InvalidOperationException(string.Format("Procedure '{0}' expects parameter '@{1}', which was not supplied.", name, parameter.VariableName.Value.TrimStart('@')));
            }
            // Output parameters are never copied back to the caller's variables, unlike SQL
            // Server.
            foreach (TSqlStatement statement in procedure.StatementList.Statements) Execute(statement, variables);
        }

        private void SelectInto(SelectStatement select, Dictionary<string, object> variables)
        {
            DataTable table = Query(select, variables, out List<string> sqlTypes);
            string name = TSqlTranslator.ObjectName(select.Into);
            List<string> columns = new List<string>();
            for (int i = 0; i < table.Columns.Count; i++)
                columns.Add(TSqlTranslator.Quote(table.Columns[i].ColumnName) + " " + sqlTypes[i] + (TSqlTranslator.IsText(sqlTypes[i]) ? " COLLATE TSQL" : string.Empty));
            // The new table gets plain columns, so an IDENTITY() column is numbered once but is no
            // identity afterwards, unlike SELECT INTO on SQL Server.
            NonQuery(TSqlTranslator.CreateTableText(name, columns), new string[0], variables);
            Created(name);

            string[] keys = Enumerable.Range(0, table.Columns.Count).Select(i => "p" + i).ToArray();
            string insert = "INSERT INTO " + TSqlTranslator.Quote(name) + " VALUES (" + string.Join(", ", keys.Select(k => "@" + k)) + ")";
            foreach (DataRow row in table.Rows)
                NonQuery(insert, keys, keys.Select((k, i) => new { k, v = TypeHints.ToSqlite(row[i]) }).ToDictionary(x => x.k, x => x.v));
            RowsAffected = Math.Max(RowsAffected, 0) + table.Rows.Count;
        }

        // A ## table lives until the connection that made it closes.
        private void Created(string table)
        {
            if (table.StartsWith("##")) _connection.GlobalTempTables.Add(table);
        }

        // Runs a SELECT and reads its rows into a table whose columns have the types SQL Server would give.
        private DataTable Query(SelectStatement select, Dictionary<string, object> variables, out List<string> sqlTypes)
        {
            string sql = Translate(t => t.Statement(select), out HashSet<string> used);
            Dictionary<string, string> hints = TypeHints.Of(select.QueryExpression);
            List<KeyValuePair<string, long[]>> identities = new List<KeyValuePair<string, long[]>>();
            if (select.QueryExpression is QuerySpecification spec)
                foreach (SelectScalarExpression scalar in spec.SelectElements.OfType<SelectScalarExpression>())
                    if (scalar.Expression is IdentityFunctionCall identity && scalar.ColumnName != null)
                        identities.Add(new KeyValuePair<string, long[]>(scalar.ColumnName.Value, new[] {
                            identity.Seed == null ? 1 : System.Convert.ToInt64(Evaluate(identity.Seed, variables)),
                            identity.Increment == null ? 1 : System.Convert.ToInt64(Evaluate(identity.Increment, variables)) }));

            DataTable table = new DataTable();
            sqlTypes = new List<string>();
            using (SqliteCommand cmd = Command(sql, used, variables))
            using (SqliteDataReader reader = cmd.ExecuteReader())
            {
                int count = reader.FieldCount;
                List<object[]> rows = new List<object[]>();
                while (reader.Read())
                {
                    object[] values = new object[count];
                    reader.GetValues(values);
                    rows.Add(values);
                }
                for (int i = 0; i < count; i++)
                {
                    string name = reader.GetName(i);
                    string declared = reader.GetDataTypeName(i);
                    if (declared == "INTEGER" || declared == "REAL" || declared == "TEXT" || declared == "BLOB") declared = null;
                    string sqlType = hints.TryGetValue(name, out string hint) ? hint : declared;
                    Type type = TypeHints.ClrType(sqlType);
                    if (type == null)
                    {
                        // A column with neither hint nor declared type takes the type of its first
                        // non-null value, or string when all are null; SQL Server types it from
                        // the query itself.
                        object sample = rows.Select(r => r[i]).FirstOrDefault(v => !(v is DBNull));
                        type = sample?.GetType() ?? typeof(string);
                        sqlType = TypeHints.SqlType(type);
                    }
                    sqlTypes.Add(sqlType);
                    string unique = name;
                    for (int n = 1; table.Columns.Contains(unique); n++) unique = name + n.ToString(CultureInfo.InvariantCulture);
                    table.Columns.Add(unique, type);
                }
                long position = 0;
                foreach (object[] values in rows)
                {
                    DataRow row = table.NewRow();
                    for (int i = 0; i < count; i++) row[i] = TypeHints.FromSqlite(values[i], table.Columns[i].DataType);
                    foreach (KeyValuePair<string, long[]> identity in identities)
                        row[identity.Key] = (int)(identity.Value[0] + position * identity.Value[1]);
                    table.Rows.Add(row);
                    position++;
                }
            }
            table.AcceptChanges();
            return table;
        }

        private object Evaluate(ScalarExpression expression, Dictionary<string, object> variables)
        {
            return Evaluate(Translate(t => t.Expr(expression), out HashSet<string> used), used, variables);
        }

        private object Evaluate(string expression, IEnumerable<string> used, Dictionary<string, object> variables)
        {
            return Scalar("SELECT " + expression, used, variables) ?? DBNull.Value;
        }

        private static string Translate(Func<TSqlTranslator, string> translate, out HashSet<string> used)
        {
            TSqlTranslator translator = new TSqlTranslator();
            string sql = translate(translator);
            used = translator.Variables;
            return sql;
        }

        private object Scalar(string sql, IEnumerable<string> used, Dictionary<string, object> variables)
        {
            using (SqliteCommand cmd = Command(sql, used, variables))
            {
                object value = cmd.ExecuteScalar();
                return value is DBNull ? null : value;
            }
        }

        private int NonQuery(string sql, IEnumerable<string> used, Dictionary<string, object> variables)
        {
            using (SqliteCommand cmd = Command(sql, used, variables))
                return cmd.ExecuteNonQuery();
        }

        private SqliteCommand Command(string sql, IEnumerable<string> used, Dictionary<string, object> variables)
        {
            SqliteCommand cmd = _connection.Inner.CreateCommand();
            cmd.CommandText = sql;
            cmd.Transaction = _connection.ActiveTransaction?.Inner;
            foreach (string key in used)
            {
                if (!variables.TryGetValue(key, out object value))
                    throw new InvalidOperationException(string.Format("Must declare the scalar variable \"@{0}\".", key));
                cmd.Parameters.AddWithValue("@" + key, value ?? DBNull.Value);
            }
            return cmd;
        }
    }
}
