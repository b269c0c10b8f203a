/*
 * Creates a graph database file in a new temporary folder, adds four Person vertices joined by
 * KNOWS edges into the chain 1→2→3→4, and prints a vertex, an edge, the neighbourhood of vertex 1
 * and one page of Person vertices. It then opens the same file with a second session, prints that
 * page again, and deletes the folder. Each call returns a Result unpacked with IsSuccess. A failed
 * create or open prints the error code and message and ends the program with exit code 1.
 */
using System;
using System.IO;
using System.Linq;
using Robotico.Graph;
using Robotico.Graph.MishimaGraph;

var folder = Directory.CreateTempSubdirectory("mishima-example-");
var path = Path.Combine(folder.FullName, "people.mgdb");
var store = new MishimaGraphStore();

var created = store.Create(path);
if (!created.IsSuccess(out var session, out var createError))
{
    Console.WriteLine($"create failed: {createError.Code} {createError.Message}");
    return 1;
}

// Disposing the first session at the end of this block comes before the same path is opened again
// below.
using (session)
{
    session.RegisterLabel("Person");
    session.RegisterEdgeType("KNOWS");
    // These upserts and the edge upserts that follow ignore their Results, so a failure would show
    // only as missing or shorter output later.
    foreach (var id in new ulong[] { 1, 2, 3, 4 })
        session.UpsertVertex(id, new[] { "Person" });

    session.UpsertEdge(1, 2, "KNOWS");
    session.UpsertEdge(2, 3, "KNOWS");
    session.UpsertEdge(3, 4, "KNOWS");

    if (session.GetVertex(2).IsSuccess(out var vertex, out _))
        Console.WriteLine($"vertex {vertex.Id}: {string.Join(", ", vertex.LabelNames)}");

    if (session.GetEdge(1, 2, "KNOWS").IsSuccess(out var edge, out _))
        Console.WriteLine($"edge {edge.SourceVertexId} -{edge.EdgeTypeName}-> {edge.TargetVertexId}");

    // Vertex 4 is three hops from vertex 1 along the chain, so with maxDepth 2 the list should
    // stop at 3 (1@0, 2@1, 3@2). Each id is followed by its distance from vertex 1.
    if (session.GetNeighborhood(1, maxDepth: 2).IsSuccess(out var neighborhood, out _))
        Console.WriteLine("neighbourhood of 1: " + string.Join(", ", neighborhood.VisitOrder.Select(id => $"{id}@{neighborhood.DistanceByVertex[id]}")));

    PrintPage(session, "after create");
}

var opened = store.Open(path);
if (!opened.IsSuccess(out var reopened, out var openError))
{
    Console.WriteLine($"open failed: {openError.Code} {openError.Message}");
    return 1;
}

using (reopened)
    PrintPage(reopened, "after reopen");

folder.Delete(recursive: true);
return 0;

// With Person vertices 1 to 4 listed in id order, skip 1 and limit 2 give a page of 2 and 3 and a
// TotalCount of 4.
static void PrintPage(IGraphSession session, string when)
{
    if (!session.ListVerticesByLabel("Person", skip: 1, limit: 2).IsSuccess(out var page, out var error))
    {
        Console.WriteLine($"page failed: {error.Code} {error.Message}");
        return;
    }

    var ids = string.Join(", ", page.Items.Select(item => item.Id));
    Console.WriteLine($"{when}: {page.TotalCount} {page.LabelName} vertices, skip {page.Skip} limit {page.Limit}: {ids}");
}
