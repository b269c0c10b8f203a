/*
 * Adapts a live MishimaGraph database to the IGraphSession interface by turning label and
 * edge-type names into catalog indices. Each public method except Dispose first checks the
 * disposed flag, then trims and validates names and looks them up by their ordinal position in the
 * database catalog. Vertex and edge writes go through RunAutoTxn, which begins a transaction,
 * applies the change, then commits or aborts and returns the transaction id. Reads either scan all
 * enumerated vertices or ask the database for one edge or a breadth-first result. Errors without a
 * code are rewrapped by Map as GraphErrors errors that keep the original message.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using MishimaGraph;
using MishimaGraph.Algorithms;
using MishimaGraph.Model;
using MishimaWire;

namespace Robotico.Graph.MishimaGraph;

using Robotico.Result;
using Robotico.Result.Errors;

/// <summary>
/// MishimaGraph-backed <see cref="IGraphSession"/> — owns one live database instance.
/// </summary>
public sealed class MishimaGraphSession : IGraphSession
{
    /// <summary>
    /// The session owns this database and disposes it in Dispose, so callers release the database
    /// file by disposing the session.
    /// </summary>
    private readonly MishimaGraphLiveDatabase _database;

    /// <summary>
    /// Set once by Dispose and checked first by every other public method, which then returns an
    /// error instead of touching the database.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Internal so that only the store can create sessions, handing over a database it has just
    /// created or opened.
    /// </summary>
    internal MishimaGraphSession(MishimaGraphLiveDatabase database)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
    }

    public Result RegisterLabel(string labelName)
    {
        var alive = EnsureNotDisposed();
        if (!alive.IsSuccess()) return alive;

        var name = RequireName(labelName, "label");
        if (!name.IsSuccess(out var value, out var nameError)) return Result.Error(nameError);

        var registered = _database.TryRegisterLabel(value, reloadReaders: true);
        // On success the database result is returned unchanged. On failure the error goes through
        // Map so that a codeless error gets a generic graph error with the same message.
        return registered.IsSuccess()
            ? registered
            : Result.Error(Map(registered));
    }

    public Result RegisterEdgeType(string edgeTypeName)
    {
        var alive = EnsureNotDisposed();
        if (!alive.IsSuccess()) return alive;

        var name = RequireName(edgeTypeName, "edge type");
        if (!name.IsSuccess(out var value, out var nameError)) return Result.Error(nameError);

        var registered = _database.TryRegisterEdgeType(value, reloadReaders: true);
        return registered.IsSuccess()
            ? registered
            : Result.Error(Map(registered));
    }

    public Result<ulong> UpsertVertex(ulong vertexId, IReadOnlyList<string> labelNames)
    {
        var alive = EnsureNotDisposed();
        if (!alive.IsSuccess()) return Result.Error<ulong>(Map(alive));

        // A null or empty list is rejected here, before any name lookup, so a vertex is never
        // written without a label.
        if (labelNames == null || labelNames.Count == 0)
            return Result.Error<ulong>(GraphErrors.Error("At least one label name is required.", "GR_INVALID_ARGUMENT"));

        var labelIdsResult = ResolveLabelIds(labelNames);
        if (!labelIdsResult.IsSuccess(out var labelIds, out var resolveError)) return Result.Error<ulong>(resolveError);

        // Label names are resolved before the transaction starts, so an unknown label fails
        // without beginning or aborting one. The ulong returned is the transaction id from
        // RunAutoTxn, not the vertex id.
        return RunAutoTxn(txnId => _database.TryUpsertVertex(txnId, vertexId, labelIds, default));
    }

    public Result<ulong> DeleteVertex(ulong vertexId)
    {
        var alive = EnsureNotDisposed();
        if (!alive.IsSuccess()) return Result.Error<ulong>(Map(alive));

        return RunAutoTxn(txnId => _database.TryDeleteVertex(txnId, vertexId));
    }

    public Result<GraphVertex> GetVertex(ulong vertexId)
    {
        var alive = EnsureNotDisposed();
        if (!alive.IsSuccess()) return Result.Error<GraphVertex>(Map(alive));

        // There is no lookup by id, so this enumerates every vertex and scans linearly for the
        // first match.
        var enumerated = _database.TryEnumerateVertices();
        if (!enumerated.IsSuccess(out var vertices, out var readError))
            return Result.Error<GraphVertex>(Map(readError));

        var catalog = _database.Catalog;
        foreach (var vertex in vertices)
        {
            if (vertex.Id.Value != vertexId)
                continue;

            // Label ids that fall outside the catalog are dropped instead of failing. For example,
            // with three catalog labels a vertex holding ids 1 and 5 reports only the name at
            // index 1.
            var labelNames = vertex.LabelIds
                .Where(id => id.Value < (uint)catalog.Labels.Length)
                .Select(id => catalog.Labels[(int)id.Value])
                .ToArray();

            return Result.Success<GraphVertex>(new GraphVertex(vertexId, labelNames));
        }

        return Result.Error<GraphVertex>(GraphErrors.Error($"Vertex {vertexId} was not found.", "GR_NOT_FOUND"));
    }

    public Result<ulong> UpsertEdge(ulong sourceVertexId, ulong targetVertexId, string edgeTypeName)
    {
        var alive = EnsureNotDisposed();
        if (!alive.IsSuccess()) return Result.Error<ulong>(Map(alive));

        var edgeTypeIdResult = ResolveEdgeTypeId(edgeTypeName);
        if (!edgeTypeIdResult.IsSuccess(out var edgeTypeId, out var resolveError))
            return Result.Error<ulong>(resolveError);

        return RunAutoTxn(txnId => _database.TryUpsertEdge(txnId, sourceVertexId, targetVertexId, edgeTypeId));
    }

    public Result<ulong> DeleteEdge(ulong sourceVertexId, ulong targetVertexId, string edgeTypeName)
    {
        var alive = EnsureNotDisposed();
        if (!alive.IsSuccess()) return Result.Error<ulong>(Map(alive));

        var edgeTypeIdResult = ResolveEdgeTypeId(edgeTypeName);
        if (!edgeTypeIdResult.IsSuccess(out var edgeTypeId, out var resolveError))
            return Result.Error<ulong>(resolveError);

        return RunAutoTxn(txnId => _database.TryDeleteEdge(txnId, sourceVertexId, targetVertexId, edgeTypeId));
    }

    public Result<GraphEdge> GetEdge(ulong sourceVertexId, ulong targetVertexId, string edgeTypeName)
    {
        var alive = EnsureNotDisposed();
        if (!alive.IsSuccess()) return Result.Error<GraphEdge>(Map(alive));

        // The name is validated here as well, so the trimmed name can be echoed in the returned
        // GraphEdge. ResolveEdgeTypeId trims it again, which leaves it unchanged.
        var name = RequireName(edgeTypeName, "edge type");
        if (!name.IsSuccess(out var typeName, out var nameError))
            return Result.Error<GraphEdge>(nameError);

        var edgeTypeIdResult = ResolveEdgeTypeId(typeName);
        if (!edgeTypeIdResult.IsSuccess(out var edgeTypeId, out var resolveError))
            return Result.Error<GraphEdge>(resolveError);

        var read = _database.TryReadEdge(sourceVertexId, targetVertexId, edgeTypeId);
        // The value that was read is discarded, and the edge is rebuilt from the inputs. A failure
        // that carries no error object is reported as GR_NOT_FOUND.
        if (!read.IsSuccess(out _, out var readError))
            return Result.Error<GraphEdge>(readError is null
                ? GraphErrors.Error("Edge was not found.", "GR_NOT_FOUND")
                : Map(readError));

        return Result.Success<GraphEdge>(new GraphEdge(sourceVertexId, targetVertexId, typeName));
    }

    public Result<GraphNeighborhood> GetNeighborhood(ulong startVertexId, int? maxDepth = null, string? edgeTypeName = null)
    {
        var alive = EnsureNotDisposed();
        if (!alive.IsSuccess()) return Result.Error<GraphNeighborhood>(Map(alive));

        // A blank or whitespace-only filter becomes null, which asks the traversal for every edge
        // type.
        var edgeType = string.IsNullOrWhiteSpace(edgeTypeName) ? null : edgeTypeName.Trim();
        var bfs = _database.TryBreadthFirst(startVertexId, maxDepth, edgeType);
        if (!bfs.IsSuccess(out var result, out var queryError))
            return Result.Error<GraphNeighborhood>(Map(queryError));

        var visitOrder = result.VisitOrder.Select(id => id.Value).ToArray();
        var distances = result.DistanceByVertex.ToDictionary(pair => pair.Key, pair => pair.Value);
        return Result.Success<GraphNeighborhood>(new GraphNeighborhood(startVertexId, visitOrder, distances));
    }

    public Result<GraphVertexPage> ListVerticesByLabel(string labelName, int skip = 0, int limit = 25)
    {
        var alive = EnsureNotDisposed();
        if (!alive.IsSuccess()) return Result.Error<GraphVertexPage>(Map(alive));

        var name = RequireName(labelName, "label");
        if (!name.IsSuccess(out var label, out var nameError))
            return Result.Error<GraphVertexPage>(nameError);

        var catalog = _database.Catalog;
        // The match is an exact ordinal one against the trimmed name, and the index in the catalog
        // list serves as the label id.
        var labelIndex = catalog.Labels.IndexOf(label, StringComparer.Ordinal);
        if (labelIndex < 0)
            return Result.Error<GraphVertexPage>(GraphErrors.Error($"Unknown label '{label}'.", "GR_INVALID_ARGUMENT"));

        var enumerated = _database.TryEnumerateVertices();
        if (!enumerated.IsSuccess(out var vertices, out var readError))
            return Result.Error<GraphVertexPage>(Map(readError));

        var labelId = (uint)labelIndex;
        var matching = new List<GraphVertex>();
        foreach (var vertex in vertices)
        {
            if (!vertex.LabelIds.Any(id => id.Value == labelId))
                continue;

            var names = vertex.LabelIds
                .Where(id => id.Value < (uint)catalog.Labels.Length)
                .Select(id => catalog.Labels[(int)id.Value])
                .ToArray();

            matching.Add(new GraphVertex(vertex.Id.Value, names));
        }

        // Paging happens only after the whole match list is built, and the page reports
        // matching.Count as the total. If Normalize leaves skip at 50 and limit at 25, then 60
        // matches give a page of 10 with a total of 60.
        var (normalizedSkip, normalizedLimit) = GraphPaging.Normalize(skip, limit);
        var page = matching
            .Skip(normalizedSkip)
            .Take(normalizedLimit)
            .ToArray();

        return Result.Success<GraphVertexPage>(new GraphVertexPage(label, matching.Count, normalizedSkip, normalizedLimit, page));
    }

    /// <summary>
    /// Calling this more than once is harmless: only the first call disposes the database.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        _database.Dispose();
    }

    private Result EnsureNotDisposed()
    {
        return _disposed
            ? Result.Error(GraphErrors.Error("Graph session is disposed.", "GR_INVALID_ARGUMENT"))
            : Result.Success();
    }

    /// <summary>
    /// Each name is trimmed and looked up in list order, and the first blank or unknown name fails
    /// the whole call. Duplicate names produce duplicate ids in the array.
    /// </summary>
    private Result<uint[]> ResolveLabelIds(IReadOnlyList<string> labelNames)
    {
        var catalog = _database.Catalog;
        var ids = new uint[labelNames.Count];
        for (var index = 0; index < labelNames.Count; index++)
        {
            var name = RequireName(labelNames[index], "label");
            if (!name.IsSuccess(out var label, out var nameError))
                return Result.Error<uint[]>(nameError);

            var catalogIndex = catalog.Labels.IndexOf(label, StringComparer.Ordinal);
            if (catalogIndex < 0)
                return Result.Error<uint[]>(GraphErrors.Error($"Unknown label '{label}' — register it first.", "GR_INVALID_ARGUMENT"));

            ids[index] = (uint)catalogIndex;
        }

        return Result.Success<uint[]>(ids);
    }

    private Result<uint> ResolveEdgeTypeId(string edgeTypeName)
    {
        var name = RequireName(edgeTypeName, "edge type");
        if (!name.IsSuccess(out var value, out var nameError))
            return Result.Error<uint>(nameError);

        var index = _database.Catalog.EdgeTypes.IndexOf(value, StringComparer.Ordinal);
        return index < 0
            ? Result.Error<uint>(GraphErrors.Error($"Unknown edge type '{value}' — register it first.", "GR_INVALID_ARGUMENT"))
            : Result.Success<uint>((uint)index);
    }

    /// <summary>
    /// When the change or the commit fails, the transaction is aborted and the result of that abort
    /// is ignored, so the caller sees the original error. Only a fully committed change returns its
    /// transaction id.
    /// </summary>
    private Result<ulong> RunAutoTxn(Func<ulong, Result> mutate)
    {
        var begun = _database.TryBeginTxn();
        if (!begun.IsSuccess(out var txnId, out var beginError))
            return Result.Error<ulong>(Map(beginError));

        var applied = mutate(txnId);
        if (!applied.IsSuccess())
        {
            // Here this call only pulls the error out of the failed result, and its bool return is
            // not needed.
            applied.IsError(out var applyError);
            _database.TryAbortTxn(txnId);
            return Result.Error<ulong>(Map(applyError));
        }

        var committed = _database.TryCommitTxn(txnId);
        if (!committed.IsSuccess())
        {
            committed.IsError(out var commitError);
            _database.TryAbortTxn(txnId);
            return Result.Error<ulong>(commitError is null ? GraphErrors.Error("Commit failed.") : Map(commitError));
        }

        return Result.Success<ulong>(txnId);
    }

    /// <summary>
    /// Null, empty and whitespace-only names are rejected, and valid names are returned trimmed, so
    /// later catalog lookups compare trimmed text.
    /// </summary>
    private static Result<string> RequireName(string? value, string kind)
    {
        return string.IsNullOrWhiteSpace(value)
            ? Result.Error<string>(GraphErrors.Error($"{kind} name is required.", "GR_INVALID_ARGUMENT"))
            : Result.Success<string>(value.Trim());
    }

    /// <summary>
    /// A failed result that holds no error object becomes a generic "Graph operation failed."
    /// error.
    /// </summary>
    private static IError Map(Result failed)
    {
        failed.IsError(out var error);
        return error is null
            ? GraphErrors.Error("Graph operation failed.")
            : Map(error);
    }

    /// <summary>
    /// Errors that already carry a code pass through unchanged. Errors whose code is blank are
    /// rebuilt by GraphErrors with the same message.
    /// </summary>
    private static IError Map(IError error)
    {
        return string.IsNullOrWhiteSpace(error.Code)
            ? GraphErrors.Error(error.Message)
            : error;
    }
}
