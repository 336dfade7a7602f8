// SQL Server stand-in (stubs/): the T-SQL type of a result column, where SQLite cannot tell it
// (SQLite keeps the declared type of a plain column, not of CAST(0 AS BIT) or ISNULL(...)).
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace System.Data.SqlClient
{
    internal static class TypeHints
    {
        // Column name -> T-SQL type, for the columns whose type shows in the query text.
        public static Dictionary<string, string> Of(QueryExpression query)
        {
            Dictionary<string, string> hints = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            while (query is BinaryQueryExpression b) query = b.FirstQueryExpression;
            while (query is QueryParenthesisExpression p) query = p.QueryExpression;
            if (!(query is QuerySpecification q)) return hints;
            foreach (SelectElement element in q.SelectElements)
            {
                if (element is SelectScalarExpression scalar)
                {
                    string name = scalar.ColumnName?.Value
                        ?? (scalar.Expression as ColumnReferenceExpression)?.MultiPartIdentifier?.Identifiers.Last().Value;
                    string type = Of(scalar.Expression);
                    if (name != null && type != null) hints[name] = type;
                }
                else if (element is SelectStarExpression && q.FromClause != null)
                {
                    // SELECT * FROM (SELECT CAST(... AS BIT) AS x ...) A keeps x's type.
                    foreach (QueryDerivedTable derived in q.FromClause.TableReferences.OfType<QueryDerivedTable>())
                        foreach (KeyValuePair<string, string> hint in Of(derived.QueryExpression))
                            hints[hint.Key] = hint.Value;
                }
            }
            return hints;
        }

        public static string Of(ScalarExpression e)
        {
            switch (e)
            {
                case CastCall c: return TSqlTranslator.TypeName(c.DataType);
                case IdentityFunctionCall i: return TSqlTranslator.TypeName(i.DataType);
                case IntegerLiteral _: return "int";
                case StringLiteral s: return (s.IsNational ? "nvarchar(" : "varchar(") + Math.Max(1, s.Value.Length).ToString(CultureInfo.InvariantCulture) + ")";
                case ParenthesisExpression p: return Of(p.Expression);
                case LeftFunctionCall _: return "varchar(8000)";
                case BinaryExpression b:
                    return b.BinaryExpressionType == BinaryExpressionType.Add && (IsString(b.FirstExpression) || IsString(b.SecondExpression))
                        ? "varchar(8000)" : Of(b.FirstExpression) ?? Of(b.SecondExpression);
                case FunctionCall f:
                    switch (f.FunctionName.Value.ToUpperInvariant())
                    {
                        case "COUNT": return "int";
                        case "GETDATE": return "datetime";
                        case "ISNULL": return Of(f.Parameters[0]) ?? Of(f.Parameters[1]);
                        case "MAX": return Of(f.Parameters[0]);
                        case "LTRIM": case "RTRIM": return "varchar(8000)";
                    }
                    return null;
                default: return null;
            }
        }

        public static bool IsString(ScalarExpression e)
        {
            string type = Of(e);
            return type != null && TSqlTranslator.IsText(type) && type != "uniqueidentifier";
        }

        // The .NET type of a T-SQL type; null when the name is not one SQL Server has.
        public static Type ClrType(string sqlType)
        {
            // Only these ten base names map to a .NET type in this stub. Here tinyint, real,
            // money, char, nchar, text, date and datetime2 give null, unlike SqlClient, where SQL
            // Server hands them over as byte, Single, decimal, string and DateTime.
            switch (sqlType?.Split('(')[0].Trim().ToLowerInvariant())
            {
                case "bit": return typeof(bool);
                case "smallint": return typeof(short);
                case "int": return typeof(int);
                case "bigint": return typeof(long);
                case "decimal": return typeof(decimal);
                case "float": return typeof(double);
                case "datetime": return typeof(DateTime);
                case "uniqueidentifier": return typeof(Guid);
                case "varchar": case "nvarchar": return typeof(string);
                case "varbinary": return typeof(byte[]);
                default: return null;
            }
        }

        // The T-SQL type a SELECT INTO gives a column that only its values describe.
        public static string SqlType(Type type)
        {
            if (type == typeof(bool)) return "bit";
            if (type == typeof(short)) return "smallint";
            if (type == typeof(int)) return "int";
            if (type == typeof(long)) return "bigint";
            if (type == typeof(decimal)) return "decimal(18,4)";
            if (type == typeof(double)) return "float";
            if (type == typeof(DateTime)) return "datetime";
            if (type == typeof(Guid)) return "uniqueidentifier";
            if (type == typeof(byte[])) return "varbinary(max)";
            return "nvarchar(4000)";
        }

        // A value read from SQLite, as SQL Server would hand it over for that type.
        public static object FromSqlite(object raw, Type type)
        {
            if (raw == null || raw is DBNull) return DBNull.Value;
            if (type == typeof(bool))
                return raw is string s ? s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase) : System.Convert.ToDouble(raw, CultureInfo.InvariantCulture) != 0;
            if (type == typeof(Guid)) return Guid.Parse(raw.ToString());
            if (type == typeof(DateTime)) return raw is string d ? DateTime.Parse(d, CultureInfo.InvariantCulture) : System.Convert.ToDateTime(raw, CultureInfo.InvariantCulture);
            if (type == typeof(string)) return System.Convert.ToString(raw, CultureInfo.InvariantCulture);
            if (type == typeof(byte[])) return raw;
            return System.Convert.ChangeType(raw, type, CultureInfo.InvariantCulture);
        }

        // A .NET value as SQL Server would store it: bit as 1/0, uniqueidentifier and datetime as text.
        public static object ToSqlite(object value)
        {
            switch (value)
            {
                case null: return DBNull.Value;
                case DBNull _: return DBNull.Value;
                case bool b: return b ? 1L : 0L;
                case Guid g: return g.ToString().ToUpperInvariant();
                case DateTime d: return d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                // A decimal is stored as a SQLite double, so a value with more significant digits
                // than a double holds comes back rounded; SQL Server's decimal columns keep the
                // value exactly.
                case decimal m: return (double)m;
                case char c: return c.ToString();
                case Enum n: return System.Convert.ToInt64(n, CultureInfo.InvariantCulture);
                case byte _: case short _: case int _: case ushort _: case uint _: return System.Convert.ToInt64(value, CultureInfo.InvariantCulture);
                default: return value;
            }
        }
    }
}
