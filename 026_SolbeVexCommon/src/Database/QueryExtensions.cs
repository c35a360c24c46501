/*
 * Extension helpers for the database code. Update runs a set-based UPDATE built by
 * LinqDmlCommandFactory and returns the affected-row count. AddParameter attaches a named value to
 * a DbCommand. The BuildQuery overloads expand a query fragment with numbered ObjectParameters,
 * one set per item. Between and Remove are the string cutters used when parsing generated SQL.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Data.Objects;
using System.Data.Objects.DataClasses;
using System.Linq.Expressions;

namespace SolbeVex.Common.Database
{
    public static class QueryExtensions
    {
        public static int Update<T>(this IQueryable<T> queryable, Expression<Func<T, T>> updater) where T : EntityObject, new()
        {
            var factory = new LinqDmlCommandFactory<T>(queryable);
            var command = factory.GetUpdateCommand(updater);
            // The factory has already opened the store connection; ExecuteNonQuery returns the
            // number of rows affected.
            return command.ExecuteNonQuery();
        }

        public static void AddParameter(this DbCommand command, string parameterName, object value)
        {
            var param = command.CreateParameter();
            param.ParameterName = parameterName;
            param.Value = value;
            command.Parameters.Add(param);
        }

        public static string BuildQuery<TKey, TValue>(this IEnumerable<KeyValuePair<TKey, TValue>> dictionary, string query, string keyName, string valueName, ICollection<ObjectParameter> objectParameters)
        {
            List<string> subQueries = new List<string>();
            int startIndex = 0;

            foreach (KeyValuePair<TKey, TValue> pair in dictionary)
            {
                // Keys "k" and "v" on "(x.K = @k AND x.V = @v)" with two pairs give "((x.K = @k0
                // AND x.V = @v0) OR (x.K = @k1 AND x.V = @v1))". An empty input gives "()".
                string key = keyName + startIndex;
                string value = valueName + startIndex;

                string subQuery = query
                    .Replace("@" + keyName, "@" + key)
                    .Replace("@" + valueName, "@" + value);

                subQueries.Add(subQuery);

                objectParameters.Add(new ObjectParameter(key, pair.Key));
                objectParameters.Add(new ObjectParameter(value, pair.Value));

                startIndex++;
            }

            return "(" + String.Join(" OR ", subQueries.ToArray()) + ")";
        }

        public static string BuildQuery<TItem>(this IEnumerable<TItem> collection, string query, string valueName, ICollection<ObjectParameter> objectParameters)
        {
            List<string> subQueries = new List<string>();
            int startIndex = 0;

            foreach (var item in collection)
            {
                string name = valueName + startIndex;

                // Items 3 and 4 turn "x.Id IN {@v}" into "x.Id IN {@v0,@v1}", with parameters v0=3
                // and v1=4.
                subQueries.Add('@' + name);
                objectParameters.Add(new ObjectParameter(name, item));

                startIndex++;
            }

            var rightHand = String.Join(",", subQueries.ToArray());
            return query.Replace('@' + valueName, rightHand);
        }

        public static string Between(this string value, string start, string end)
        {
            // Ordinal search; the end marker is looked for only after the start marker.
            int startIndex = value.IndexOf(start, StringComparison.Ordinal);
            if (startIndex == -1)
                throw new ArgumentException("Start value not found in string", "start");

            startIndex = startIndex + start.Length;
            var endIndex = value.IndexOf(end, startIndex, StringComparison.Ordinal);
            if (endIndex == -1)
                throw new ArgumentException("End value not found in string", "end");

            // Between("a FROM b AS c", "FROM ", "AS") returns "b ", including the trailing space.
            return value.Substring(startIndex, endIndex - startIndex);
        }

        public static string Remove(this string container, string value)
        {
            // Removes every occurrence, not just the first.
            return container.Replace(value, String.Empty);
        }
    }
}
