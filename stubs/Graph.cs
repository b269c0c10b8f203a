// Stand-in for the Robotico.Graph contract package: the graph-store interfaces and their value types.
using System;
using System.Collections.Generic;

namespace Robotico.Graph;

using Robotico.Result;
using Robotico.Result.Errors;

public interface IGraphStore
{
    Result<IGraphSession> Create(
        string databaseFilePath,
        IReadOnlyList<string>? initialLabels = null,
        IReadOnlyList<string>? initialEdgeTypes = null);

    Result<IGraphSession> Open(string databaseFilePath);

    Result<IGraphSession> OpenOrCreate(string databaseFilePath);
}

public interface IGraphSession : IDisposable
{
    Result RegisterLabel(string labelName);

    Result RegisterEdgeType(string edgeTypeName);

    Result<ulong> UpsertVertex(ulong vertexId, IReadOnlyList<string> labelNames);

    Result<ulong> DeleteVertex(ulong vertexId);

    Result<GraphVertex> GetVertex(ulong vertexId);

    Result<ulong> UpsertEdge(ulong sourceVertexId, ulong targetVertexId, string edgeTypeName);

    Result<ulong> DeleteEdge(ulong sourceVertexId, ulong targetVertexId, string edgeTypeName);

    Result<GraphEdge> GetEdge(ulong sourceVertexId, ulong targetVertexId, string edgeTypeName);

    Result<GraphNeighborhood> GetNeighborhood(ulong startVertexId, int? maxDepth = null, string? edgeTypeName = null);

    Result<GraphVertexPage> ListVerticesByLabel(string labelName, int skip = 0, int limit = 25);
}

public sealed record GraphVertex(ulong Id, IReadOnlyList<string> LabelNames);

public sealed record GraphEdge(ulong SourceVertexId, ulong TargetVertexId, string EdgeTypeName);

public sealed record GraphNeighborhood(
    ulong StartVertexId,
    IReadOnlyList<ulong> VisitOrder,
    IReadOnlyDictionary<ulong, int> DistanceByVertex);

public sealed record GraphVertexPage(string LabelName, int TotalCount, int Skip, int Limit, IReadOnlyList<GraphVertex> Items);

public static class GraphPaging
{
    /// <summary>
    /// A negative skip becomes 0; a limit below 1 becomes the default page size of 25.
    /// </summary>
    public static (int Skip, int Limit) Normalize(int skip, int limit)
    {
        return (Math.Max(skip, 0), limit < 1 ? 25 : limit);
    }
}

public static class GraphErrors
{
    public static IError Error(string message, string code = "GR_ERROR")
    {
        return new Error(message, code);
    }
}
