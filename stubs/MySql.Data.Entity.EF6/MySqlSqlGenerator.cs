// Part of the stand-in for MySQL's EF6 provider: turns EF's command trees into MySQL's SQL. Every
// relational node becomes its own derived table, aliased by the name of the variable bound to it.
using System;
using System.Collections.Generic;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Linq;

namespace MySql.Data.MySqlClient
{
    internal class MySqlSqlGenerator
    {
        // Where values go; null when they are written into the SQL (migration statements have no parameters).
        private readonly MySqlCommand _Command;
        // Modification statements name their columns without a table alias.
        private bool _NoAlias;

        public MySqlSqlGenerator(MySqlCommand command)
        {
            _Command = command;
        }

        public string Generate(DbCommandTree tree)
        {
            var query = tree as DbQueryCommandTree;
            var insert = tree as DbInsertCommandTree;
            var update = tree as DbUpdateCommandTree;
            var delete = tree as DbDeleteCommandTree;
            if (query != null)
                return Select(query.Query);
            _NoAlias = true;
            if (insert != null)
            {
                var sets = insert.SetClauses.Cast<DbSetClause>().ToList();
                var sql = "INSERT INTO " + Table(insert.Target) + " (" + string.Join(", ", sets.Select(s => Sql(s.Property)))
                    + ") VALUES (" + string.Join(", ", sets.Select(s => Sql(s.Value))) + ")";
                if (insert.Returning == null)
                    return sql;
                var key = ((DbScanExpression)insert.Target.Expression).Target.ElementType.KeyMembers.Single().Name;
                return sql + "; SELECT " + Columns(insert.Returning) + " FROM " + Table(insert.Target) + " WHERE " + Quote(key) + " = LAST_INSERT_ID()";
            }
            // An update that returns store-computed values falls through to the throw below, while
            // MySQL's provider writes SQL for it.
            if (update != null && update.Returning == null)
                return "UPDATE " + Table(update.Target) + " SET "
                    + string.Join(", ", update.SetClauses.Cast<DbSetClause>().Select(s => Sql(s.Property) + " = " + Sql(s.Value)))
                    + " WHERE " + Sql(update.Predicate);
            if (delete != null)
                return "DELETE FROM " + Table(delete.Target) + " WHERE " + Sql(delete.Predicate);
            throw new NotSupportedException("The command tree " + tree.GetType().Name + " is not supported.");
        }

        internal static string Quote(string name)
        {
            return "`" + name.Replace("`", "``") + "`";
        }

        private static string Table(DbExpressionBinding target)
        {
            return Table((DbScanExpression)target.Expression);
        }

        private static string Table(DbScanExpression scan)
        {
            return Quote(scan.Target.Table ?? scan.Target.Name);
        }

        private string From(DbExpression input, string variableName)
        {
            var scan = input as DbScanExpression;
            return (scan != null ? Table(scan) : "(" + Select(input) + ")") + " AS " + Quote(variableName);
        }

        private string From(DbExpressionBinding binding)
        {
            return From(binding.Expression, binding.VariableName);
        }

        /// <summary>A relational expression as a whole SELECT statement.</summary>
        private string Select(DbExpression e)
        {
            switch (e.ExpressionKind)
            {
                case DbExpressionKind.Scan:
                    return "SELECT * FROM " + From(e, "Extent");
                case DbExpressionKind.Filter:
                    var filter = (DbFilterExpression)e;
                    return "SELECT * FROM " + From(filter.Input) + " WHERE " + Sql(filter.Predicate);
                case DbExpressionKind.Project:
                    var project = (DbProjectExpression)e;
                    return "SELECT " + Columns(project.Projection) + " FROM " + From(project.Input);
                case DbExpressionKind.Sort:
                    var sort = (DbSortExpression)e;
                    return "SELECT * FROM " + From(sort.Input) + " ORDER BY "
                        + string.Join(", ", sort.SortOrder.Select(k => Sql(k.Expression) + (k.Ascending ? "" : " DESC")));
                case DbExpressionKind.Limit:
                    var limit = (DbLimitExpression)e;
                    return Select(limit.Argument) + " LIMIT " + Sql(limit.Limit);
                case DbExpressionKind.GroupBy:
                    var group = (DbGroupByExpression)e;
                    var names = ((RowType)((CollectionType)group.ResultType.EdmType).TypeUsage.EdmType).Properties.Select(p => p.Name);
                    var values = group.Keys.Select(Sql).Concat(group.Aggregates.Select(Aggregate)).ToList();
                    return "SELECT " + string.Join(", ", values.Zip(names, (v, n) => v + " AS " + Quote(n)))
                        + " FROM " + From(group.Input.Expression, group.Input.VariableName)
                        + (group.Keys.Count > 0 ? " GROUP BY " + string.Join(", ", group.Keys.Select(Sql)) : "");
                case DbExpressionKind.NewInstance:
                    // A collection of one row, such as the single-row table that Any() and Count() select from.
                    return "SELECT " + Columns(((DbNewInstanceExpression)e).Arguments.Single());
                // Joins, Skip, Distinct, set operations and other relational kinds throw here,
                // though MySQL's provider turns them into SQL.
                default:
                    throw new NotSupportedException("The expression " + e.ExpressionKind + " is not supported.");
            }
        }

        private string Aggregate(DbAggregate aggregate)
        {
            var function = aggregate as DbFunctionAggregate;
            // Only a plain Count or BigCount is written. Sum, Max, Min, Average and a distinct
            // count throw here, whereas MySQL's provider writes them.
            if (function == null || function.Distinct || (function.Function.Name != "Count" && function.Function.Name != "BigCount"))
                throw new NotSupportedException("The aggregate is not supported.");
            return "COUNT(" + Sql(function.Arguments.Single()) + ")";
        }

        /// <summary>A row's members as named columns, or a single value as the column X.</summary>
        private string Columns(DbExpression e)
        {
            var row = e.ResultType.EdmType as RowType;
            if (row == null)
                return Sql(e) + " AS `X`";
            return string.Join(", ", ((DbNewInstanceExpression)e).Arguments.Zip(row.Properties, (a, p) => Sql(a) + " AS " + Quote(p.Name)));
        }

        /// <summary>
        /// Only Equals, GreaterThan and And are treated as operators. Others, such as LessThan, Or
        /// or Like, pass through Sql's default case into Select, which throws
        /// NotSupportedException. MySQL's provider writes SQL for them.
        /// </summary>
        private static readonly Dictionary<DbExpressionKind, string> Operators = new Dictionary<DbExpressionKind, string>
        {
            { DbExpressionKind.Equals, " = " },
            { DbExpressionKind.GreaterThan, " > " },
            { DbExpressionKind.And, " AND " },
        };

        /// <summary>A scalar expression.</summary>
        private string Sql(DbExpression e)
        {
            string op;
            if (Operators.TryGetValue(e.ExpressionKind, out op))
            {
                var binary = (DbBinaryExpression)e;
                return "(" + Sql(binary.Left) + op + Sql(binary.Right) + ")";
            }
            switch (e.ExpressionKind)
            {
                case DbExpressionKind.Constant:
                    return Value(((DbConstantExpression)e).Value);
                case DbExpressionKind.Null:
                    return "NULL";
                case DbExpressionKind.ParameterReference:
                    return "@" + ((DbParameterReferenceExpression)e).ParameterName;
                case DbExpressionKind.Property:
                    var property = (DbPropertyExpression)e;
                    var variable = property.Instance as DbVariableReferenceExpression;
                    if (variable == null)
                        throw new NotSupportedException("A property of " + property.Instance.ExpressionKind + " is not supported.");
                    return (_NoAlias ? "" : Quote(variable.VariableName) + ".") + Quote(property.Property.Name);
                case DbExpressionKind.Not:
                    return "(NOT " + Sql(((DbNotExpression)e).Argument) + ")";
                case DbExpressionKind.Case:
                    var cases = (DbCaseExpression)e;
                    return "(CASE" + string.Concat(cases.When.Zip(cases.Then, (w, t) => " WHEN " + Sql(w) + " THEN " + Sql(t)))
                        + " ELSE " + Sql(cases.Else) + " END)";
                case DbExpressionKind.IsEmpty:
                    return "(NOT EXISTS (" + Select(((DbIsEmptyExpression)e).Argument) + "))";
                default:
                    return "(" + Select(e) + ")";
            }
        }

        private string Value(object value)
        {
            if (_Command != null)
            {
                var name = "@p" + _Command.Parameters.Count;
                _Command.Parameters.AddWithValue(name, value);
                return name;
            }
            if (value is string text)
                return "'" + text.Replace("\\", "\\\\").Replace("'", "''") + "'";
            if (value is byte[] bytes)
                return "0x" + string.Concat(bytes.Select(b => b.ToString("X2")));
            throw new NotSupportedException("A value of " + value.GetType().Name + " in a migration is not supported.");
        }
    }
}
