/*
 * Query helpers for ObjectQuery. GetNextId is an in-process id counter per entity type, seeded
 * once from the database. WhereIn and WhereNotIn expand a value list into a chain of equality or
 * inequality comparisons built by hand on the selector's body. Each params overload forwards to
 * its enumerable overload.
 */
using System;
using System.Collections.Generic;
using System.Data.Objects;
using System.Linq;
using System.Linq.Expressions;

namespace SolbeVex.Common.Database
{
    public static class ObjectQueryExtensions
    {
        /// <summary>
        /// Holds one counter per entity type, shared by every query and context in the process;
        /// locking on it serializes all access.
        /// </summary>
        private static Dictionary<Type, int> keyCache = new Dictionary<Type, int>();
        public static int GetNextId<T>(this ObjectQuery<T> query, Func<T, int> keySelector)
        {
            lock (keyCache)
            {
                Type type = typeof(T);
                // The selector is a Func, not an Expression, so the ordering runs in memory over
                // the rows read. The seed is the highest key, or 0 when there are no rows.
                if (!keyCache.ContainsKey(type))
                    keyCache.Add(type, query.OrderByDescending(keySelector).Select(keySelector).FirstOrDefault());
                // With a highest key of 41, calls return 42, then 43; the table is not read again
                // for this type.
                return ++keyCache[type];
            }
        }

        public static IQueryable<TEntity> WhereIn<TEntity, TValue>(this ObjectQuery<TEntity> query, Expression<Func<TEntity, TValue>> selector, IEnumerable<TValue> collection)
        {
            if (selector == null)
                throw new ArgumentNullException("selector");
            if (collection == null)
                throw new ArgumentNullException("collection");

            // An empty list gives a constant-false filter, so no rows are returned and Aggregate
            // is never called on an empty sequence.
            if (!collection.Any())
            {
                var parameter = Expression.Parameter (typeof (TEntity), "t");
                return query.Where(Expression.Lambda<Func<TEntity, bool>>(Expression.Constant(false, typeof(bool)), parameter));
            }

            // The selector's own parameter is reused, so the references inside selector.Body bind
            // to the new lambda.
            ParameterExpression p = selector.Parameters.Single();
            var equals = collection.Select(value => (Expression)Expression.Equal(selector.Body, Expression.Constant(value, typeof(TValue))));
            // Values 1 and 2 on t => t.Id produce t.Id == 1 Or t.Id == 2.
            var body = equals.Aggregate<Expression>(Expression.Or);

            return query.Where(Expression.Lambda<Func<TEntity, bool>>(body, p));
        }
        
        public static IQueryable<TEntity> WhereIn<TEntity, TValue>(this ObjectQuery<TEntity> query, Expression<Func<TEntity, TValue>> selector, params TValue[] collection)
        {
            // The cast selects the enumerable overload instead of calling this one again.
            return WhereIn (query, selector, (IEnumerable<TValue>)collection);
        }


        public static IQueryable<TEntity> WhereNotIn<TEntity, TValue>(this ObjectQuery<TEntity> query, Expression<Func<TEntity, TValue>> selector, IEnumerable<TValue> collection)
        {
            if (selector == null)
                throw new ArgumentNullException("selector");
            if (collection == null)
                throw new ArgumentNullException("collection");

            // An empty exclusion list gives a constant-true filter, so every row matches.
            if (!collection.Any())
            {
                var parameter = Expression.Parameter (typeof (TEntity), "t");
                return query.Where(Expression.Lambda<Func<TEntity, bool>>(Expression.Constant(true, typeof(bool)), parameter));
            }

            ParameterExpression p = selector.Parameters.Single();
            var equals = collection.Select(value => (Expression)Expression.NotEqual(selector.Body, Expression.Constant(value, typeof(TValue))));
            // Values 1 and 2 produce t.Id != 1 And t.Id != 2.
            var body = equals.Aggregate<Expression>(Expression.And);

            return query.Where(Expression.Lambda<Func<TEntity, bool>>(body, p));
        }
        
        public static IQueryable<TEntity> WhereNotIn<TEntity, TValue>(this ObjectQuery<TEntity> query, Expression<Func<TEntity, TValue>> selector, params TValue[] collection)
        {
            return WhereNotIn (query, selector, (IEnumerable<TValue>)collection);
        }
    }
}
