// Stand-in for the MishimaGraph engine: the model types its database hands out.
using System.Collections.Generic;
using System.Collections.Immutable;

namespace MishimaGraph.Model;

public readonly record struct VertexId(ulong Value);

public readonly record struct LabelId(uint Value);

public readonly record struct EdgeKey(ulong SourceId, ulong TargetId, uint EdgeTypeId);

public sealed record VertexRecord(VertexId Id, IReadOnlyList<LabelId> LabelIds);

/// <summary>
/// Label and edge type names; an id is the name's position.
/// </summary>
public sealed record MishimaGraphCatalog(ImmutableArray<string> Labels, ImmutableArray<string> EdgeTypes);
