// Stand-in for the MishimaGraph engine: its breadth-first traversal.
using System.Collections.Generic;
using System.Linq;
using MishimaGraph.Model;

namespace MishimaGraph.Algorithms;

public sealed record BreadthFirstResult(IReadOnlyList<VertexId> VisitOrder, IReadOnlyDictionary<ulong, int> DistanceByVertex);

public static class BreadthFirstSearch
{
    /// <summary>
    /// Follows edges from source to target, at most maxDepth hops (null: no limit); targets of one
    /// vertex are visited in ascending id order.
    /// </summary>
    public static BreadthFirstResult Run(ulong startVertexId, int? maxDepth, IEnumerable<EdgeKey> edges)
    {
        var targetsBySource = edges.ToLookup(edge => edge.SourceId, edge => edge.TargetId);
        var visitOrder = new List<VertexId> { new(startVertexId) };
        var distances = new Dictionary<ulong, int> { [startVertexId] = 0 };
        for (var index = 0; index < visitOrder.Count; index++)
        {
            var current = visitOrder[index].Value;
            var depth = distances[current];
            if (depth >= maxDepth)
                continue;

            foreach (var target in targetsBySource[current].Order())
            {
                if (distances.TryAdd(target, depth + 1))
                    visitOrder.Add(new VertexId(target));
            }
        }

        return new BreadthFirstResult(visitOrder, distances);
    }
}
