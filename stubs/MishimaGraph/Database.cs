// Stand-in for the MishimaGraph engine: a small file-backed graph database, written anew on every
// registration and commit.
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading;
using MishimaGraph.Algorithms;
using MishimaGraph.Model;
using MishimaWire;
using Robotico.Result;
using Robotico.Result.Errors;

namespace MishimaGraph;

/// <summary>
/// Settings are engine tuning the stand-in has nothing to apply to.
/// </summary>
public sealed record MishimaGraphCreateLiveOptions(
    string FilePath,
    IReadOnlyList<string> Labels,
    IReadOnlyList<string> EdgeTypes,
    IReadOnlyDictionary<string, string>? Settings);

public sealed record MishimaGraphLiveOpenOptions(string FilePath);

public static class MishimaGraphLiveDatabaseFactory
{
    /// <summary>
    /// Fails when the file exists or an initial name is blank or repeated.
    /// </summary>
    public static Result<MishimaGraphLiveDatabase> TryCreateLive(MishimaGraphCreateLiveOptions options)
    {
        var labels = ImmutableArray<string>.Empty;
        foreach (var name in options.Labels)
        {
            if (!MishimaGraphLiveDatabase.TryAppend(labels, name, "label").IsSuccess(out labels, out var error))
                return Result.Error<MishimaGraphLiveDatabase>(error);
        }

        var edgeTypes = ImmutableArray<string>.Empty;
        foreach (var name in options.EdgeTypes)
        {
            if (!MishimaGraphLiveDatabase.TryAppend(edgeTypes, name, "edge type").IsSuccess(out edgeTypes, out var error))
                return Result.Error<MishimaGraphLiveDatabase>(error);
        }

        var image = new GraphImage(0, new MishimaGraphCatalog(labels, edgeTypes), new(), new());
        var written = MishimaGraphFile.TryWrite(options.FilePath, image, FileMode.CreateNew);
        return written.IsError(out var writeError)
            ? Result.Error<MishimaGraphLiveDatabase>(writeError)
            : Result.Success(new MishimaGraphLiveDatabase(options.FilePath, image));
    }

    public static Result<MishimaGraphLiveDatabase> TryOpenLive(MishimaGraphLiveOpenOptions options)
    {
        var read = MishimaGraphFile.TryRead(options.FilePath);
        return read.IsSuccess(out var image, out var error)
            ? Result.Success(new MishimaGraphLiveDatabase(options.FilePath, image))
            : Result.Error<MishimaGraphLiveDatabase>(error);
    }
}

public sealed class MishimaGraphLiveDatabase : IDisposable
{
    private readonly string _filePath;

    /// <summary>
    /// Each open transaction works on its own copy of the vertices and edges.
    /// </summary>
    private readonly Dictionary<ulong, GraphImage> _transactions = new();

    private GraphImage _committed;
    private ulong _lastTxnId;

    internal MishimaGraphLiveDatabase(string filePath, GraphImage image)
    {
        _filePath = filePath;
        _committed = image;
        _lastTxnId = image.LastTxnId;
        Catalog = image.Catalog;
    }

    /// <summary>
    /// The catalog readers see; a registration shows here only when it reloads the readers.
    /// </summary>
    public MishimaGraphCatalog Catalog { get; private set; }

    public Result TryRegisterLabel(string name, bool reloadReaders)
    {
        var appended = TryAppend(_committed.Catalog.Labels, name, "label");
        return appended.IsSuccess(out var labels, out var error)
            ? TrySave(_committed with { Catalog = _committed.Catalog with { Labels = labels } }, reloadReaders)
            : Result.Error(error);
    }

    public Result TryRegisterEdgeType(string name, bool reloadReaders)
    {
        var appended = TryAppend(_committed.Catalog.EdgeTypes, name, "edge type");
        return appended.IsSuccess(out var edgeTypes, out var error)
            ? TrySave(_committed with { Catalog = _committed.Catalog with { EdgeTypes = edgeTypes } }, reloadReaders)
            : Result.Error(error);
    }

    public Result<ulong> TryBeginTxn()
    {
        var txnId = ++_lastTxnId;
        _transactions[txnId] = _committed with { Vertices = new(_committed.Vertices), Edges = new(_committed.Edges) };
        return Result.Success(txnId);
    }

    public Result TryCommitTxn(ulong txnId)
    {
        if (!_transactions.Remove(txnId, out var staged))
            return UnknownTxn(txnId);

        var lastTxnId = Math.Max(_committed.LastTxnId, txnId);
        return TrySave(staged with { LastTxnId = lastTxnId, Catalog = _committed.Catalog }, reloadReaders: false);
    }

    public Result TryAbortTxn(ulong txnId)
    {
        return _transactions.Remove(txnId) ? Result.Success() : UnknownTxn(txnId);
    }

    /// <summary>
    /// Creates the vertex or replaces its label ids.
    /// </summary>
    public Result TryUpsertVertex(ulong txnId, ulong vertexId, IReadOnlyList<uint> labelIds, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!_transactions.TryGetValue(txnId, out var staged))
            return UnknownTxn(txnId);

        var labelCount = (uint)_committed.Catalog.Labels.Length;
        if (labelIds.Any(id => id >= labelCount))
            return Fail("A label id is not in the catalog.", "MG_INVALID_ARGUMENT");

        staged.Vertices[vertexId] = labelIds.Select(id => new LabelId(id)).ToArray();
        return Result.Success();
    }

    /// <summary>
    /// Removes the vertex and every edge that touches it.
    /// </summary>
    public Result TryDeleteVertex(ulong txnId, ulong vertexId)
    {
        if (!_transactions.TryGetValue(txnId, out var staged))
            return UnknownTxn(txnId);

        if (!staged.Vertices.Remove(vertexId))
            return Fail($"Vertex {vertexId} does not exist.", "MG_NOT_FOUND");

        staged.Edges.RemoveWhere(edge => edge.SourceId == vertexId || edge.TargetId == vertexId);
        return Result.Success();
    }

    public Result TryUpsertEdge(ulong txnId, ulong sourceVertexId, ulong targetVertexId, uint edgeTypeId)
    {
        if (!_transactions.TryGetValue(txnId, out var staged))
            return UnknownTxn(txnId);

        if (!staged.Vertices.ContainsKey(sourceVertexId) || !staged.Vertices.ContainsKey(targetVertexId))
            return Fail("Both edge endpoints must exist.", "MG_NOT_FOUND");

        if (edgeTypeId >= (uint)_committed.Catalog.EdgeTypes.Length)
            return Fail($"Edge type id {edgeTypeId} is not in the catalog.", "MG_INVALID_ARGUMENT");

        staged.Edges.Add(new EdgeKey(sourceVertexId, targetVertexId, edgeTypeId));
        return Result.Success();
    }

    public Result TryDeleteEdge(ulong txnId, ulong sourceVertexId, ulong targetVertexId, uint edgeTypeId)
    {
        if (!_transactions.TryGetValue(txnId, out var staged))
            return UnknownTxn(txnId);

        return staged.Edges.Remove(new EdgeKey(sourceVertexId, targetVertexId, edgeTypeId))
            ? Result.Success()
            : Fail("Edge does not exist.", "MG_NOT_FOUND");
    }

    public Result<EdgeKey> TryReadEdge(ulong sourceVertexId, ulong targetVertexId, uint edgeTypeId)
    {
        var edge = new EdgeKey(sourceVertexId, targetVertexId, edgeTypeId);
        return _committed.Edges.Contains(edge)
            ? Result.Success(edge)
            : Result.Error<EdgeKey>(new Error("Edge does not exist.", "MG_NOT_FOUND"));
    }

    /// <summary>
    /// Committed vertices in ascending id order.
    /// </summary>
    public Result<IReadOnlyList<VertexRecord>> TryEnumerateVertices()
    {
        var vertices = _committed.Vertices.Select(pair => new VertexRecord(new VertexId(pair.Key), pair.Value)).ToArray();
        return Result.Success<IReadOnlyList<VertexRecord>>(vertices);
    }

    /// <summary>
    /// Follows outgoing edges, only those of the named type when a name is given.
    /// </summary>
    public Result<BreadthFirstResult> TryBreadthFirst(ulong startVertexId, int? maxDepth, string? edgeTypeName)
    {
        if (!_committed.Vertices.ContainsKey(startVertexId))
            return Result.Error<BreadthFirstResult>(new Error($"Vertex {startVertexId} does not exist.", "MG_NOT_FOUND"));

        var edges = _committed.Edges.AsEnumerable();
        if (edgeTypeName is not null)
        {
            var edgeTypeId = _committed.Catalog.EdgeTypes.IndexOf(edgeTypeName);
            if (edgeTypeId < 0)
                return Result.Error<BreadthFirstResult>(new Error($"Unknown edge type '{edgeTypeName}'.", "MG_INVALID_ARGUMENT"));

            edges = edges.Where(edge => edge.EdgeTypeId == (uint)edgeTypeId);
        }

        return Result.Success(BreadthFirstSearch.Run(startVertexId, maxDepth, edges));
    }

    /// <summary>
    /// Drops open transactions; the file is not held open between writes.
    /// </summary>
    public void Dispose()
    {
        _transactions.Clear();
    }

    internal static Result<ImmutableArray<string>> TryAppend(ImmutableArray<string> names, string name, string kind)
    {
        if (string.IsNullOrWhiteSpace(name))
            return Result.Error<ImmutableArray<string>>(new Error($"A {kind} name is blank.", "MG_INVALID_ARGUMENT"));

        return names.Contains(name)
            ? Result.Error<ImmutableArray<string>>(new Error($"The {kind} '{name}' already exists.", "MG_DUPLICATE"))
            : Result.Success(names.Add(name));
    }

    private Result TrySave(GraphImage image, bool reloadReaders)
    {
        var written = MishimaGraphFile.TryWrite(_filePath, image, FileMode.Create);
        if (!written.IsSuccess())
            return written;

        _committed = image;
        if (reloadReaders)
            Catalog = image.Catalog;

        return written;
    }

    private static Result UnknownTxn(ulong txnId) => Fail($"Transaction {txnId} is not open.", "MG_INVALID_ARGUMENT");

    private static Result Fail(string message, string code) => Result.Error(new Error(message, code));
}
