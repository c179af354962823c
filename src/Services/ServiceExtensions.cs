/*
 * Turns client sort strings into a single Dynamic LINQ ordering and drops any clause that does not
 * fit the allowed pattern.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text.RegularExpressions;

namespace VELTADEX.Maintenance.API.Services
{
    public static class ServiceExtensions
    {
        /// <summary>
        /// Allows only a property path with a sign or a direction word, not both, so client text
        /// cannot inject other Dynamic LINQ syntax. Clauses are lower-cased before matching.
        /// </summary>
        private static readonly Regex SortClausePattern = new Regex(
            @"^([+-]?[a-z_][a-z0-9_]*(\.[a-z_][a-z0-9_]*)*|[a-z_][a-z0-9_]*(\.[a-z_][a-z0-9_]*)*\s+(asc|desc|ascending|descending))$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Each clause is lower-cased and then mapped: a sign prefix becomes an ASC or DESC suffix,
        /// and a direction word is passed through unchanged. For example ["-Name", "+Rate", "cost
        /// desc", "x;y"] gives "name DESC,rate ASC,cost desc"; "x;y" is skipped.
        /// </summary>
        public static IQueryable<T> ApplySorting<T>(this IQueryable<T> query,
                                             IEnumerable<string> sort) where T : class
        {
            if (sort != null && sort.Any())
            {
                var orderByList = new List<string>();
                foreach (var item in sort)
                {
                    var clause = item.ToLowerInvariant();
                    if (!SortClausePattern.IsMatch(clause))
                    {
                        continue;
                    }
                    if (clause.StartsWith('+'))
                    {
                        orderByList.Add($"{clause.TrimStart('+')} ASC");
                    }
                    else if (clause.StartsWith('-'))
                    {
                        orderByList.Add($"{clause.TrimStart('-') } DESC");
                    }
                    else
                    {
                        orderByList.Add(clause);
                    }

                }
                // If every clause was rejected, the query is returned unsorted rather than calling
                // OrderBy with an empty string.
                if (orderByList.Count == 0)
                {
                    return query;
                }
                string orderByString = String.Join(",", orderByList);
                return query.OrderBy(orderByString);
            }
            return query;
        }

    }
}
