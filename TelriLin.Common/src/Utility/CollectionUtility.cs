/*
 * Builds the Cartesian product of a sequence of sequences by folding each inner sequence into
 * growing partial tuples.
 */
using System.Collections.Generic;
using System.Linq;

namespace TelriLin.Common.Utility
{
    public class CollectionUtility
    {
        public static IEnumerable<IEnumerable<T>> CartesianSet<T>(IEnumerable<IEnumerable<T>> collections)
        {
            // The seed is one empty tuple, so no inputs yield one empty tuple; inputs {1,2} and
            // {3} yield {1,3} and {2,3}, and any empty input yields nothing.
            IEnumerable<IEnumerable<T>> emptyProduct = new[] { Enumerable.Empty<T>() };

            return collections.Aggregate(emptyProduct, (xSet, ySet) => xSet.SelectMany(x => ySet, (x, y) => x.Concat(new[] { y })));
        }
    }
}
