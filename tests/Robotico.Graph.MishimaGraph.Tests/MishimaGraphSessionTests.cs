/*
 * xUnit tests for MishimaGraphStore and the IGraphSession objects it returns, with each database
 * file in a temporary folder. xUnit builds a new instance of the class for each test, so every
 * test gets its own folder, and Dispose deletes that folder afterwards. Value and ErrorOf unwrap a
 * Result or fail the assertion. NewSession creates graph.mgdb with the labels Person and Robot and
 * the edge types KNOWS and OWNS, then adds Person vertices. The tests expect names to be trimmed
 * of surrounding spaces and failures to carry GR_ error codes.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Robotico.Graph.MishimaGraph.Tests;

using Robotico.Result;
using Robotico.Result.Errors;

public sealed class MishimaGraphSessionTests : IDisposable
{
    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory("mishima-tests-");
    private readonly MishimaGraphStore _store = new();

    private string PathOf(string name) => Path.Combine(_folder.FullName, name);

    public void Dispose() => _folder.Delete(recursive: true);

    [Fact]
    public void CreateOpenAndOpenOrCreateKeepTheDatabaseFile()
    {
        var path = PathOf("graph.mgdb");
        ulong firstTxn;
        // The label is passed as " Person " but read back below as "Person", so Create is expected
        // to trim names. The ulong that UpsertVertex returns is kept for the comparison after
        // reopening.
        using (var session = Value(_store.Create(path, new[] { " Person " }, new[] { "KNOWS" })))
            firstTxn = Value(session.UpsertVertex(1, new[] { "Person" }));

        using (var session = Value(_store.Open(path)))
        {
            Assert.Equal(new[] { "Person" }, Value(session.GetVertex(1)).LabelNames);
            // The value returned after reopening must exceed the one from the first session, so
            // that counter has to carry over in the file.
            Assert.True(Value(session.UpsertVertex(2, new[] { "Person" })) > firstTxn);
        }

        // On an existing file, OpenOrCreate opens it rather than replacing it: both Person
        // vertices are still there.
        using (var session = Value(_store.OpenOrCreate(path)))
            Assert.Equal(2, Value(session.ListVerticesByLabel("Person")).TotalCount);

        var freshPath = PathOf("fresh.mgdb");
        using (Value(_store.OpenOrCreate(freshPath)))
            Assert.True(File.Exists(freshPath));

        // Create on an existing path fails. Names that match after trimming count as repeats,
        // opening a missing file fails, and a blank path gives GR_INVALID_ARGUMENT.
        Assert.False(_store.Create(path).IsSuccess());
        Assert.False(_store.Create(PathOf("repeated.mgdb"), new[] { "Person", " Person" }).IsSuccess());
        Assert.False(_store.Open(PathOf("missing.mgdb")).IsSuccess());
        Assert.Equal("GR_INVALID_ARGUMENT", ErrorOf(_store.Create("  ")).Code);
    }

    [Fact]
    public void RegisteredNamesResolveAndBlankOrRepeatedNamesFail()
    {
        using var session = NewSession();
        Assert.True(session.RegisterLabel("City").IsSuccess());
        Assert.True(session.RegisterEdgeType("LIVES_IN").IsSuccess());
        // Names registered through the session can be used at once in the same session.
        Assert.True(session.UpsertVertex(1, new[] { "City" }).IsSuccess());
        Assert.True(session.UpsertVertex(2, new[] { "City" }).IsSuccess());
        Assert.True(session.UpsertEdge(1, 2, "LIVES_IN").IsSuccess());

        Assert.False(session.RegisterLabel("City").IsSuccess());
        Assert.Equal("GR_INVALID_ARGUMENT", ErrorOf(session.RegisterLabel(" ")).Code);
        Assert.Equal("GR_INVALID_ARGUMENT", ErrorOf(session.RegisterEdgeType("")).Code);
    }

    [Fact]
    public void VertexUpsertReplacesLabelsAndDeleteRemovesIt()
    {
        using var session = NewSession();
        // Labels come back trimmed and in the order they were given.
        Value(session.UpsertVertex(1, new[] { " Person ", "Robot" }));
        Assert.Equal(new[] { "Person", "Robot" }, Value(session.GetVertex(1)).LabelNames);

        // A second upsert replaces the label list rather than merging with it, so Person is gone.
        Value(session.UpsertVertex(1, new[] { "Robot" }));
        Assert.Equal(new[] { "Robot" }, Value(session.GetVertex(1)).LabelNames);

        Value(session.DeleteVertex(1));
        Assert.Equal("GR_NOT_FOUND", ErrorOf(session.GetVertex(1)).Code);
        Assert.False(session.DeleteVertex(1).IsSuccess());
        // Person is valid but Alien is not, and the whole upsert is rejected: vertex 2 is not
        // created.
        Assert.Equal("GR_INVALID_ARGUMENT", ErrorOf(session.UpsertVertex(2, new[] { "Person", "Alien" })).Code);
        Assert.Equal("GR_NOT_FOUND", ErrorOf(session.GetVertex(2)).Code);
    }

    [Fact]
    public void EdgeUpsertGetAndDelete()
    {
        using var session = NewSession(1, 2);
        Value(session.UpsertEdge(1, 2, "KNOWS"));
        // Upserting the same edge twice succeeds. GetEdge then trims the type name " KNOWS ".
        Value(session.UpsertEdge(1, 2, "KNOWS"));
        Assert.Equal(new GraphEdge(1, 2, "KNOWS"), Value(session.GetEdge(1, 2, " KNOWS ")));

        Value(session.DeleteEdge(1, 2, "KNOWS"));
        Assert.False(session.GetEdge(1, 2, "KNOWS").IsSuccess());
        Assert.False(session.DeleteEdge(1, 2, "KNOWS").IsSuccess());
        // Target 9 does not exist, so the edge is refused. An unknown type gives
        // GR_INVALID_ARGUMENT.
        Assert.False(session.UpsertEdge(1, 9, "KNOWS").IsSuccess());
        Assert.Equal("GR_INVALID_ARGUMENT", ErrorOf(session.UpsertEdge(1, 2, "HATES")).Code);

        // Deleting vertex 2 removes its edges, and creating vertex 2 again does not bring the edge
        // back.
        Value(session.UpsertEdge(1, 2, "KNOWS"));
        Value(session.DeleteVertex(2));
        Value(session.UpsertVertex(2, new[] { "Person" }));
        Assert.False(session.GetEdge(1, 2, "KNOWS").IsSuccess());
    }

    [Fact]
    public void NeighborhoodFollowsOutgoingEdgesWithinDepthAndType()
    {
        using var session = NewSession(1, 2, 3, 4);
        // The edge to 3 is added before the edge to 2, yet the visit order is 1, 2, 3, 4: targets
        // of one vertex are visited in ascending id order. With no type named, the OWNS edge puts
        // 4 at distance 1 rather than 2 via 1→2→4. The edge 4→1 does not revisit the start.
        Value(session.UpsertEdge(1, 3, "KNOWS"));
        Value(session.UpsertEdge(1, 2, "KNOWS"));
        Value(session.UpsertEdge(2, 4, "KNOWS"));
        Value(session.UpsertEdge(4, 1, "KNOWS"));
        Value(session.UpsertEdge(1, 4, "OWNS"));

        var all = Value(session.GetNeighborhood(1));
        Assert.Equal(new ulong[] { 1, 2, 3, 4 }, all.VisitOrder);
        Assert.Equal(1, all.DistanceByVertex[4]);

        // With only KNOWS edges and maxDepth 1, vertex 4 is out of reach: it is two KNOWS hops
        // away.
        var known = Value(session.GetNeighborhood(1, maxDepth: 1, edgeTypeName: " KNOWS "));
        Assert.Equal(new ulong[] { 1, 2, 3 }, known.VisitOrder);
        // From 2: 2→4, then 4→1, then 1→3, since 1's other target, 2, is already visited.
        Assert.Equal(new ulong[] { 2, 4, 1, 3 }, Value(session.GetNeighborhood(2, edgeTypeName: "KNOWS")).VisitOrder);
        Assert.Equal(new ulong[] { 1 }, Value(session.GetNeighborhood(1, maxDepth: 0)).VisitOrder);

        Assert.False(session.GetNeighborhood(1, edgeTypeName: "HATES").IsSuccess());
        Assert.False(session.GetNeighborhood(9).IsSuccess());
    }

    [Fact]
    public void VerticesByLabelArePagedInIdOrder()
    {
        // Ids are inserted out of order, and vertex 6 carries only Robot. Sorted, the Person ids
        // are 1 to 5, so skip 1 and limit 2 give 2 and 3. TotalCount counts all 5, not just the
        // page.
        using var session = NewSession(5, 3, 1, 4, 2);
        Value(session.UpsertVertex(6, new[] { "Robot" }));

        var page = Value(session.ListVerticesByLabel("Person", skip: 1, limit: 2));
        Assert.Equal((5, 1, 2), (page.TotalCount, page.Skip, page.Limit));
        Assert.Equal(new ulong[] { 2, 3 }, page.Items.Select(item => item.Id));
        Assert.Equal(new[] { "Person" }, page.Items[0].LabelNames);

        // A skip of -3 becomes 0 and a limit of 0 becomes 25, so all five vertices fit on the
        // page.
        var normalized = Value(session.ListVerticesByLabel("Person", skip: -3, limit: 0));
        Assert.Equal((0, 25, 5), (normalized.Skip, normalized.Limit, normalized.Items.Count));
        // Label names are matched case-sensitively: "person" is unknown.
        Assert.Equal("GR_INVALID_ARGUMENT", ErrorOf(session.ListVerticesByLabel("person")).Code);
    }

    [Fact]
    public void DisposedSessionReportsItself()
    {
        var session = NewSession(1);
        // A second Dispose must not throw. Calls after disposal return an error with
        // GR_INVALID_ARGUMENT and "disposed" in its message rather than throwing.
        session.Dispose();
        session.Dispose();

        var error = ErrorOf(session.GetVertex(1));
        Assert.Equal("GR_INVALID_ARGUMENT", error.Code);
        Assert.Contains("disposed", error.Message);
    }

    /// <summary>
    /// This can run only once per test, because Create fails when graph.mgdb already exists in the
    /// test's folder.
    /// </summary>
    private IGraphSession NewSession(params ulong[] personIds)
    {
        var session = Value(_store.Create(PathOf("graph.mgdb"), new[] { "Person", "Robot" }, new[] { "KNOWS", "OWNS" }));
        foreach (var id in personIds)
            Value(session.UpsertVertex(id, new[] { "Person" }));

        return session;
    }

    private static T Value<T>(Result<T> result)
    {
        // The error message becomes the assertion message, so a failing step shows its cause.
        Assert.True(result.IsSuccess(out var value, out var error), error?.Message);
        return value;
    }

    private static IError ErrorOf(Result result)
    {
        Assert.True(result.IsError(out var error));
        return error;
    }
}
