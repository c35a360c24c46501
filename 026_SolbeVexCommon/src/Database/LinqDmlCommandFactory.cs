/*
 * Builds one SQL UPDATE command from an Entity Framework ObjectQuery and a member-init lambda, so
 * matching rows change without loading entities. It reads the SQL the query would run and takes
 * the table name and a property-to-column map from the Extent1 select list. Each lambda assignment
 * becomes a column=value piece, with values added to the command as parameters. The update is
 * restricted to rows whose key is in a subquery built from the original FROM part. LinqDmlContext
 * supplies the key names and the store connection, which GetQueryInfo opens and this class never
 * closes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Data.Objects;
using System.Globalization;

namespace SolbeVex.Common.Database
{
    public class LinqDmlCommandFactory<T>
    {
        public LinqDmlCommandFactory(IQueryable<T> queryable)
        {
            // Only ObjectQuery<T> offers ToTraceString and its ObjectContext, and both are needed
            // below.
            query = queryable as ObjectQuery<T>;
            if (query == null)
                throw new ArgumentException("You can only construct a SqlDmlCommandFactory from an ObjectQuery<T>", "queryable");

            context = new LinqDmlContext<T>(queryable);
        }

        public DbCommand GetUpdateCommand(Expression<Func<T, T>> updater)
        {
            // Runs first, so the connection is open before CreateCommand and the column map exists
            // for the checks in the loop.
            var info = GetQueryInfo();

            // Only lambdas such as x => new T { A = 1, B = x.B + 1 } are accepted; any other body
            // throws.
            var mie = updater.Body as MemberInitExpression;
            if (mie == null)
                throw new InvalidOperationException("Attempt to use an unsupported expression: " + updater);

            var sets = new List<string>();
            var command = context.StoreConnection.CreateCommand();
            foreach (var item in mie.Bindings)
            {
                var updatedPropertyName = item.Member.Name;

                // Each assigned property must appear in the Extent1 select list, that is, map to a
                // column of the main table.
                if (!info.FieldMap.Keys.Contains(updatedPropertyName))
                    throw new InvalidOperationException("Attempt to update a Property that is not part of the primary Extent: " + updatedPropertyName);

                if (item.BindingType != MemberBindingType.Assignment)
                    throw new InvalidOperationException("You can only use assignments: " + item.Member);

                var assignment = (MemberAssignment)item;
                var rightHand = BuildExpressionTree(assignment.Expression, command);
                // FieldMap turns the property into its column name; for example, Count = 5 on
                // column Cnt adds "Cnt=@param0".
                sets.Add(String.Concat(info.FieldMap[updatedPropertyName], '=', rightHand));
            }

            // Counts parameters, not assignments: a lambda whose assignments only reference entity
            // members adds no parameter and is rejected.
            if (command.Parameters.Count == 0)
                throw new InvalidOperationException("You have to update something");

            // For example: UPDATE [dbo].[Items] SET Cnt=@param0 WHERE Id IN (SELECT [Extent1].[Id]
            // AS [Id] FROM [dbo].[Items] AS [Extent1] WHERE ...).
            command.CommandText = String.Format(CultureInfo.InvariantCulture,
                "UPDATE {0} SET {1} WHERE {2} IN ({3})",
                info.TableName,
                String.Join(",", sets.ToArray()),
                info.FieldMap[context.Keys.First()],
                info.RestrictingSQL
                );

            return command;
        }

        private string BuildExpressionTree(Expression expression, DbCommand command)
        {
            // Constants become parameters named by the current count, giving @param0, @param1 and
            // so on in order.
            if (expression.NodeType == ExpressionType.Constant)
            {
                var constant = (ConstantExpression)expression;
                var paramName = GetParamName(command);
                command.AddParameter(paramName, constant.Value);
                return paramName;
            }

            if (expression.NodeType == ExpressionType.Convert)
            {
                var convert = (UnaryExpression)expression;
                var paramName = GetParamName(command);
                // The conversion is evaluated in memory by compiling and invoking it, and its
                // result is sent as one parameter.
                command.AddParameter(paramName, Expression.Lambda(convert).Compile().DynamicInvoke());
                return paramName;
            }

            //Also supports: "IntSlot = IntSlot + 1"
            if (expression.NodeType == ExpressionType.Add)
            {
                var binary = (BinaryExpression)expression;
                // Both sides are recursed; for example, IntSlot + 1 becomes "IntSlot + @param0".
                return String.Concat(BuildExpressionTree(binary.Left, command), " + ", BuildExpressionTree(binary.Right, command));
            }

            if (expression.NodeType == ExpressionType.MemberAccess)
            {
                var member = (MemberExpression)expression;
                // A member of the lambda's own parameter is emitted as the bare member name. Any
                // other member, such as a captured local, is evaluated now and sent as a
                // parameter.
                if (member.Expression != null && member.Expression.NodeType == ExpressionType.Parameter)
                    return member.Member.Name;
                var paramName = GetParamName(command);
                command.AddParameter(paramName, Expression.Lambda(member).Compile().DynamicInvoke());
                return paramName;
            }

            // Every other node type, such as subtraction or a method call, throws.
            throw new InvalidOperationException("Expression not supported: " + expression.NodeType);
        }

        private static string GetParamName(DbCommand command)
        {
            // Names are unique only because each one is added to the command right after it is
            // taken.
            return '@' + "param" + command.Parameters.Count;
        }

        private QueryInfo GetQueryInfo()
        {
            EnsureOpenConnection();

            var info = new QueryInfo();

            info.OriginalSQL = query.ToTraceString();
            // The table name is the text between the first "FROM " and "AS [Extent1]", such as
            // "[dbo].[Items]".
            info.TableName = info.OriginalSQL.Between("FROM ", "AS [Extent1]").Trim();

            // Exactly one "FROM " is allowed, so queries with nested selects containing a FROM are
            // rejected.
            var parts = info.OriginalSQL.Split(new[] { "FROM " }, StringSplitOptions.None);
            if (parts.Length != 2)
                throw new InvalidOperationException("Unexpectedly complex SQL tree with 2 or more FROM's encountered\n\r" + info.OriginalSQL);

            var selectPart = parts[0];
            // Each select item "[Extent1].[Cnt] AS [Count]" reduces to "Cnt,Count" and splits into
            // column and property; items of other extents are dropped.
            var columns = from b in (from a in selectPart.Replace("SELECT ", String.Empty).Trim().Split(',')
                                     select a.Trim()).ToArray()
                          where b.StartsWith("[Extent1].[", StringComparison.Ordinal)
                          select b.Remove("[Extent1].[").Replace("] AS [", ",").Remove("]").Split(',');

            foreach (var column in columns)
            {
                info.FieldMap[column[1]] = column[0];
            }

            // Composite keys are rejected, which is why the key column is taken from a single key
            // below.
            if (context.Keys.Count() != 1)
                throw new NotSupportedException("Only works for Entities with simple keys");

            // For key Id on column Id this gives "[Extent1].[Id] AS [Id]".
            string join = context.Keys.Select(key => String.Format(CultureInfo.InvariantCulture, "[Extent1].[{0}] AS [{1}]", info.FieldMap[key], key)).FirstOrDefault();

            // Reuses everything after FROM, including the query's WHERE, so the update hits
            // exactly the rows the query would return.
            info.RestrictingSQL = String.Format(CultureInfo.InvariantCulture, "SELECT {0} FROM {1}", join, parts[1]);
            return info;
        }

        private void EnsureOpenConnection()
        {
            if (context.StoreConnection.State != ConnectionState.Open)
                context.StoreConnection.Open();
        }

        private readonly ObjectQuery<T> query;
        private readonly LinqDmlContext<T> context;

        private class QueryInfo
        {
            public string OriginalSQL;
            public string RestrictingSQL;
            public string TableName;
            /// <summary>
            /// Maps property name (the select alias) to column name.
            /// </summary>
            public Dictionary<string, string> FieldMap = new Dictionary<string, string>();
        }
    }
}
