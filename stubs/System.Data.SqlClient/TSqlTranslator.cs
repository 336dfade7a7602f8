// SQL Server stand-in (stubs/): writes one T-SQL statement, parsed by ScriptDom, as SQLite SQL.
// It covers the constructs the project's SQL sends and throws NotSupportedException for others.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace System.Data.SqlClient
{
    internal sealed class TSqlTranslator
    {
        // Lower-case names (without @) of the variables the translated text binds.
        public HashSet<string> Variables { get; } = new HashSet<string>();

        public static string Quote(string name) { return "\"" + name.Replace("\"", "\"\"") + "\""; }

        // [dbo].[X] and X name the same table; sys.objects is a view the stand-in makes.
        public static string ObjectName(SchemaObjectName name)
        {
            string schema = name.SchemaIdentifier?.Value;
            // Any schema other than sys is dropped, so [a].[T] and [b].[T] reach the same table
            // here, while SQL Server keeps tables of different schemas apart; database and server
            // parts are ignored too.
            return schema != null && schema.Equals("sys", StringComparison.OrdinalIgnoreCase)
                ? "sys." + name.BaseIdentifier.Value
                : name.BaseIdentifier.Value;
        }

        public static string TypeName(DataTypeReference type)
        {
            string name = type.Name.BaseIdentifier.Value.ToLowerInvariant();
            if (type is ParameterizedDataTypeReference p && p.Parameters.Count > 0)
                name += "(" + string.Join(",", p.Parameters.Select(x => x.Value.ToLowerInvariant())) + ")";
            return name;
        }

        public string Statement(TSqlStatement statement)
        {
            switch (statement)
            {
                case SelectStatement s:
                    return Ctes(s.WithCtesAndXmlNamespaces) + Query(s.QueryExpression);
                case InsertStatement s:
                    return Ctes(s.WithCtesAndXmlNamespaces) + Insert(s.InsertSpecification);
                case UpdateStatement s:
                    return Ctes(s.WithCtesAndXmlNamespaces) + Update(s.UpdateSpecification);
                case DeleteStatement s:
                    return Ctes(s.WithCtesAndXmlNamespaces) + Delete(s.DeleteSpecification);
                case CreateTableStatement s:
                    return CreateTable(s);
                default:
                    throw Unsupported(statement);
            }
        }

        private string Ctes(WithCtesAndXmlNamespaces with)
        {
            if (with == null || with.CommonTableExpressions.Count == 0) return string.Empty;
            // SQLite needs RECURSIVE for a CTE that reads itself; T-SQL does not write it.
            return "WITH RECURSIVE " + string.Join(", ", with.CommonTableExpressions.Select(c =>
                Quote(c.ExpressionName.Value)
                + (c.Columns.Count > 0 ? "(" + string.Join(", ", c.Columns.Select(x => Quote(x.Value))) + ")" : string.Empty)
                + " AS (" + Query(c.QueryExpression) + ")")) + " ";
        }

        public string Query(QueryExpression query)
        {
            string text;
            switch (query)
            {
                case QuerySpecification q:
                    text = Specification(q);
                    break;
                case BinaryQueryExpression b when b.BinaryQueryExpressionType == BinaryQueryExpressionType.Union:
                    text = Query(b.FirstQueryExpression) + (b.All ? " UNION ALL " : " UNION ") + Query(b.SecondQueryExpression);
                    break;
                case QueryParenthesisExpression p:
                    text = Query(p.QueryExpression);
                    break;
                default:
                    throw Unsupported(query);
            }
            if (query.OrderByClause != null)
                text += " ORDER BY " + string.Join(", ", query.OrderByClause.OrderByElements.Select(o =>
                    Expr(o.Expression) + (o.SortOrder == SortOrder.Descending ? " DESC" : string.Empty)));
            return text;
        }

        private string Specification(QuerySpecification q)
        {
            if (q.TopRowFilter != null || q.OffsetClause != null || q.ForClause != null) throw Unsupported(q);
            StringBuilder sql = new StringBuilder("SELECT ");
            if (q.UniqueRowFilter == UniqueRowFilter.Distinct) sql.Append("DISTINCT ");
            sql.Append(string.Join(", ", q.SelectElements.Select(Element)));
            if (q.FromClause != null) sql.Append(" FROM ").Append(From(q.FromClause));
            if (q.WhereClause != null) sql.Append(" WHERE ").Append(Bool(q.WhereClause.SearchCondition));
            if (q.GroupByClause != null)
                sql.Append(" GROUP BY ").Append(string.Join(", ", q.GroupByClause.GroupingSpecifications.Select(g =>
                    g is ExpressionGroupingSpecification e ? Expr(e.Expression) : throw Unsupported(g))));
            if (q.HavingClause != null) sql.Append(" HAVING ").Append(Bool(q.HavingClause.SearchCondition));
            return sql.ToString();
        }

        private string Element(SelectElement element)
        {
            switch (element)
            {
                case SelectStarExpression star:
                    return star.Qualifier == null ? "*" : Parts(star.Qualifier.Identifiers) + ".*";
                case SelectScalarExpression scalar:
                    // IDENTITY(type, seed, step) is numbered by the engine after the rows are read.
                    string value = scalar.Expression is IdentityFunctionCall ? "NULL" : Expr(scalar.Expression);
                    return scalar.ColumnName == null ? value : value + " AS " + Quote(scalar.ColumnName.Value);
                default:
                    throw Unsupported(element);
            }
        }

        private string From(FromClause from)
        {
            return string.Join(", ", from.TableReferences.Select(Table));
        }

        private string Table(TableReference table)
        {
            switch (table)
            {
                case NamedTableReference n:
                    return Quote(ObjectName(n.SchemaObject)) + (n.Alias != null ? " AS " + Quote(n.Alias.Value) : string.Empty);
                case QueryDerivedTable d:
                    return "(" + Query(d.QueryExpression) + ") AS " + Quote(d.Alias.Value);
                case QualifiedJoin j when j.QualifiedJoinType == QualifiedJoinType.Inner || j.QualifiedJoinType == QualifiedJoinType.LeftOuter:
                    return Table(j.FirstTableReference) + (j.QualifiedJoinType == QualifiedJoinType.Inner ? " INNER JOIN " : " LEFT JOIN ")
                        + Table(j.SecondTableReference) + " ON " + Bool(j.SearchCondition);
                default:
                    throw Unsupported(table);
            }
        }

        private string Insert(InsertSpecification insert)
        {
            if (!(insert.Target is NamedTableReference target)) throw Unsupported(insert.Target);
            StringBuilder sql = new StringBuilder("INSERT INTO ").Append(Quote(ObjectName(target.SchemaObject)));
            if (insert.Columns.Count > 0)
                sql.Append(" (").Append(string.Join(", ", insert.Columns.Select(c => Quote(c.MultiPartIdentifier.Identifiers.Last().Value)))).Append(")");
            switch (insert.InsertSource)
            {
                case ValuesInsertSource values:
                    return sql.Append(" VALUES ").Append(string.Join(", ", values.RowValues.Select(r => "(" + string.Join(", ", r.ColumnValues.Select(Expr)) + ")"))).ToString();
                case SelectInsertSource select:
                    return sql.Append(" ").Append(Query(select.Select)).ToString();
                default:
                    throw Unsupported(insert.InsertSource);
            }
        }

        // UPDATE A SET ... FROM t A JOIN ...: each row of t that the FROM finds takes its values
        // from the FROM; the row is named by rowid, seen through its alias.
        private string Update(UpdateSpecification update)
        {
            TargetTable(update.Target, update.FromClause, out string table, out string alias);
            string where = update.WhereClause != null ? " WHERE (" + Bool(update.WhereClause.SearchCondition) + ")" : string.Empty;
            List<string> sets = new List<string>();
            foreach (SetClause clause in update.SetClauses)
            {
                if (!(clause is AssignmentSetClause set) || set.Column == null || set.AssignmentKind != AssignmentKind.Equals) throw Unsupported(clause);
                string column = Quote(set.Column.MultiPartIdentifier.Identifiers.Last().Value);
                sets.Add(update.FromClause == null
                    ? column + " = " + Expr(set.NewValue)
                    : column + " = (SELECT " + Expr(set.NewValue) + " FROM " + From(update.FromClause) + RowOf(where, alias, table) + " LIMIT 1)");
            }
            string sql = "UPDATE " + Quote(table) + " SET " + string.Join(", ", sets);
            return update.FromClause == null ? sql + where : sql + " WHERE rowid IN (SELECT " + Quote(alias) + ".rowid FROM " + From(update.FromClause) + where + ")";
        }

        private string Delete(DeleteSpecification delete)
        {
            TargetTable(delete.Target, delete.FromClause, out string table, out string alias);
            string where = delete.WhereClause != null ? " WHERE (" + Bool(delete.WhereClause.SearchCondition) + ")" : string.Empty;
            return delete.FromClause == null
                ? "DELETE FROM " + Quote(table) + where
                : "DELETE FROM " + Quote(table) + " WHERE rowid IN (SELECT " + Quote(alias) + ".rowid FROM " + From(delete.FromClause) + where + ")";
        }

        private static string RowOf(string where, string alias, string table)
        {
            string same = Quote(alias) + ".rowid = " + Quote(table) + ".rowid";
            return where.Length == 0 ? " WHERE " + same : where + " AND " + same;
        }

        // The target of UPDATE/DELETE names a table, or an alias given in the FROM clause.
        private static void TargetTable(TableReference target, FromClause from, out string table, out string alias)
        {
            if (!(target is NamedTableReference named)) throw Unsupported(target);
            table = alias = ObjectName(named.SchemaObject);
            if (from == null) return;
            foreach (NamedTableReference candidate in Named(from.TableReferences))
            {
                string name = ObjectName(candidate.SchemaObject);
                string candidateAlias = candidate.Alias?.Value ?? name;
                if (string.Equals(candidateAlias, alias, StringComparison.OrdinalIgnoreCase))
                {
                    table = name;
                    alias = candidateAlias;
                    return;
                }
            }
        }

        private static IEnumerable<NamedTableReference> Named(IEnumerable<TableReference> tables)
        {
            foreach (TableReference table in tables)
            {
                if (table is NamedTableReference n) yield return n;
                else if (table is JoinTableReference j)
                    foreach (NamedTableReference inner in Named(new[] { j.FirstTableReference, j.SecondTableReference })) yield return inner;
            }
        }

        private string CreateTable(CreateTableStatement create)
        {
            string name = ObjectName(create.SchemaObjectName);
            List<string> columns = new List<string>();
            foreach (ColumnDefinition column in create.Definition.ColumnDefinitions)
            {
                if (column.IdentityOptions != null || column.ComputedColumnExpression != null) throw Unsupported(column);
                string type = TypeName(column.DataType);
                StringBuilder text = new StringBuilder(Quote(column.ColumnIdentifier.Value)).Append(' ').Append(type);
                if (IsText(type)) text.Append(" COLLATE TSQL");
                foreach (ConstraintDefinition constraint in column.Constraints)
                {
                    if (constraint is NullableConstraintDefinition n) text.Append(n.Nullable ? " NULL" : " NOT NULL");
                    else if (constraint is UniqueConstraintDefinition u) text.Append(u.IsPrimaryKey ? " PRIMARY KEY" : " UNIQUE");
                    else throw Unsupported(constraint);
                }
                if (column.DefaultConstraint != null) text.Append(" DEFAULT (").Append(Expr(column.DefaultConstraint.Expression)).Append(')');
                columns.Add(text.ToString());
            }
            foreach (ConstraintDefinition constraint in create.Definition.TableConstraints)
            {
                if (!(constraint is UniqueConstraintDefinition u)) throw Unsupported(constraint);
                // The same NULL rules as for column constraints apply to these table-level keys,
                // unlike SQL Server.
                columns.Add((u.IsPrimaryKey ? "PRIMARY KEY (" : "UNIQUE (")
                    + string.Join(", ", u.Columns.Select(c => Quote(c.Column.MultiPartIdentifier.Identifiers.Last().Value))) + ")");
            }
            return CreateTableText(name, columns);
        }

        // #t lives in the connection's own temp schema; ##t and other tables in the catalog file.
        public static string CreateTableText(string name, IEnumerable<string> columns)
        {
            bool local = name.StartsWith("#") && !name.StartsWith("##");
            // A ##t table here is an ordinary table in the catalog file that outlives the
            // connection, while SQL Server keeps global temp tables in tempdb and drops them once
            // no session uses them.
            return (local ? "CREATE TEMP TABLE " : "CREATE TABLE ") + Quote(name) + " (" + string.Join(", ", columns) + ")";
        }

        // Character and uniqueidentifier columns take the TSQL collation (see TSqlEngine.Prepare).
        public static bool IsText(string type)
        {
            string t = type.Split('(')[0];
            return t == "varchar" || t == "nvarchar" || t == "uniqueidentifier";
        }

        public string Bool(BooleanExpression e)
        {
            switch (e)
            {
                case BooleanComparisonExpression c:
                    return Expr(c.FirstExpression) + " " + Comparison(c.ComparisonType) + " " + Expr(c.SecondExpression);
                case BooleanBinaryExpression b:
                    return Bool(b.FirstExpression) + (b.BinaryExpressionType == BooleanBinaryExpressionType.And ? " AND " : " OR ") + Bool(b.SecondExpression);
                case BooleanNotExpression n:
                    return "NOT (" + Bool(n.Expression) + ")";
                case BooleanParenthesisExpression p:
                    return "(" + Bool(p.Expression) + ")";
                case BooleanIsNullExpression n:
                    return Expr(n.Expression) + (n.IsNot ? " IS NOT NULL" : " IS NULL");
                case InPredicate i:
                    return Expr(i.Expression) + (i.NotDefined ? " NOT IN (" : " IN (")
                        + (i.Subquery != null ? Query(i.Subquery.QueryExpression) : string.Join(", ", i.Values.Select(Expr))) + ")";
                case LikePredicate l:
                    // Any ESCAPE clause is dropped, while SQL Server honours it; SQLite LIKE also
                    // treats [ ] as plain characters and ignores case only for ASCII letters,
                    // while SQL Server reads [a-c] as a character class.
                    return Expr(l.FirstExpression) + (l.NotDefined ? " NOT LIKE " : " LIKE ") + Expr(l.SecondExpression);
                case ExistsPredicate x:
                    return "EXISTS (" + Query(x.Subquery.QueryExpression) + ")";
                default:
                    throw Unsupported(e);
            }
        }

        private static string Comparison(BooleanComparisonType type)
        {
            switch (type)
            {
                case BooleanComparisonType.Equals: return "=";
                case BooleanComparisonType.NotEqualToBrackets: return "<>";
                case BooleanComparisonType.GreaterThan: return ">";
                case BooleanComparisonType.LessThan: return "<";
                case BooleanComparisonType.GreaterThanOrEqualTo: return ">=";
                case BooleanComparisonType.LessThanOrEqualTo: return "<=";
                default: throw new NotSupportedException("The SQL Server stand-in does not run the comparison " + type + ".");
            }
        }

        public string Expr(ScalarExpression e)
        {
            switch (e)
            {
                case ColumnReferenceExpression c:
                    if (c.ColumnType == ColumnType.Wildcard)
                        return c.MultiPartIdentifier == null ? "*" : Parts(c.MultiPartIdentifier.Identifiers) + ".*";
                    if (c.MultiPartIdentifier == null) throw Unsupported(c);
                    return Parts(c.MultiPartIdentifier.Identifiers);
                case IntegerLiteral i:
                    return i.Value;
                case StringLiteral s:
                    return "'" + s.Value.Replace("'", "''") + "'";
                case NullLiteral _:
                    return "NULL";
                case VariableReference v:
                    string key = TSqlEngine.VariableKey(v.Name);
                    Variables.Add(key);
                    return "@" + key;
                case ParenthesisExpression p:
                    return "(" + Expr(p.Expression) + ")";
                case BinaryExpression b when b.BinaryExpressionType == BinaryExpressionType.Add:
                    // T-SQL's + joins strings.
                    return "(" + Expr(b.FirstExpression) + (TypeHints.IsString(b.FirstExpression) || TypeHints.IsString(b.SecondExpression) ? " || " : " + ")
                        + Expr(b.SecondExpression) + ")";
                case CastCall c:
                    return Cast(Expr(c.Parameter), TypeName(c.DataType));
                case FunctionCall f:
                    return Function(f);
                case LeftFunctionCall l:
                    // A negative length gives an empty string through SQLite substr here, while
                    // SQL Server's LEFT raises an invalid length error.
                    return "substr(" + Expr(l.Parameters[0]) + ", 1, " + Expr(l.Parameters[1]) + ")";
                case ScalarSubquery s:
                    return "(" + Query(s.QueryExpression) + ")";
                default:
                    throw Unsupported(e);
            }
        }

        private static string Cast(string value, string type)
        {
            string baseType = type.Split('(')[0];
            switch (baseType)
            {
                case "bit": return "(CAST(" + value + " AS INTEGER) <> 0)";
                case "int": return "CAST(" + value + " AS INTEGER)";
                // Any text is upper-cased and kept here, while SQL Server raises a conversion
                // error for a string that is not a valid uniqueidentifier.
                case "uniqueidentifier": return "upper(CAST(" + value + " AS TEXT))";
            }
            if (!IsText(type)) throw new NotSupportedException("The SQL Server stand-in does not cast to " + type + ".");
            // VARCHAR(n) keeps the first n characters, as SQL Server does.
            string length = type.Contains("(") ? type.Split('(', ')')[1] : "30";
            // A number too long for n is cut to its first n characters here, while SQL Server
            // gives * when an int does not fit a varchar of that length.
            return length == "max" ? "CAST(" + value + " AS TEXT)" : "substr(CAST(" + value + " AS TEXT), 1, " + length + ")";
        }

        private string Function(FunctionCall f)
        {
            if (f.CallTarget != null || f.OverClause != null || f.UniqueRowFilter == UniqueRowFilter.Distinct) throw Unsupported(f);
            List<string> args = f.Parameters.Select(Expr).ToList();
            switch (f.FunctionName.Value.ToUpperInvariant())
            {
                // SQLite ifnull keeps the replacement's own type and length, while SQL Server's
                // ISNULL converts the result to the first argument's type, which can truncate a
                // longer replacement string.
                case "ISNULL": return "ifnull(" + args[0] + ", " + args[1] + ")";
                case "LTRIM": return "ltrim(" + args[0] + ")";
                case "RTRIM": return "rtrim(" + args[0] + ")";
                // The result is local time as text, seconds with three decimals, not a datetime
                // value as SQL Server returns, so comparisons and arithmetic on it follow text
                // rules.
                case "GETDATE": return "strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime')";
                case "COUNT": return "count(" + args[0] + ")";
                case "MAX": return "max(" + args[0] + ")";
                case "OBJECT_ID": return "(SELECT \"__so\".id FROM sysobjects AS \"__so\" WHERE \"__so\".name = __objname(" + args[0] + ") COLLATE NOCASE)";
                case "OBJECTPROPERTY": return "__objprop(" + args[0] + ", " + args[1] + ")";
                default: throw Unsupported(f);
            }
        }

        private static string Parts(IList<Identifier> identifiers)
        {
            // server.database.schema.table.column: SQLite knows table.column at most.
            return string.Join(".", identifiers.Skip(Math.Max(0, identifiers.Count - 2)).Select(i => Quote(i.Value)));
        }

        public static NotSupportedException Unsupported(TSqlFragment fragment)
        {
            return new NotSupportedException("The SQL Server stand-in does not run " + fragment.GetType().Name + " (line " + fragment.StartLine + ").");
        }
    }
}
