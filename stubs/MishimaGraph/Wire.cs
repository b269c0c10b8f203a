// Stand-in for the MishimaGraph engine: its database file format (MishimaWire).
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using MishimaGraph.Model;
using Robotico.Result;
using Robotico.Result.Errors;

namespace MishimaWire;

/// <summary>
/// Everything a database file holds: the last committed transaction id, the catalog, the vertices
/// by ascending id and the edges.
/// </summary>
public sealed record GraphImage(
    ulong LastTxnId,
    MishimaGraphCatalog Catalog,
    SortedDictionary<ulong, LabelId[]> Vertices,
    HashSet<EdgeKey> Edges);

public static class MishimaGraphFile
{
    private const int Magic = 0x4647474D;

    /// <summary>
    /// Writes the whole image; FileMode.CreateNew fails when the file already exists.
    /// </summary>
    public static Result TryWrite(string filePath, GraphImage image, FileMode mode)
    {
        try
        {
            using var writer = new BinaryWriter(new FileStream(filePath, mode, FileAccess.Write));
            writer.Write(Magic);
            writer.Write(image.LastTxnId);
            WriteNames(writer, image.Catalog.Labels);
            WriteNames(writer, image.Catalog.EdgeTypes);
            writer.Write(image.Vertices.Count);
            foreach (var (vertexId, labelIds) in image.Vertices)
            {
                writer.Write(vertexId);
                writer.Write(labelIds.Length);
                foreach (var labelId in labelIds)
                    writer.Write(labelId.Value);
            }

            writer.Write(image.Edges.Count);
            foreach (var edge in image.Edges)
            {
                writer.Write(edge.SourceId);
                writer.Write(edge.TargetId);
                writer.Write(edge.EdgeTypeId);
            }

            return Result.Success();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return Result.Error(new Error(exception.Message, "MG_IO"));
        }
    }

    public static Result<GraphImage> TryRead(string filePath)
    {
        try
        {
            using var reader = new BinaryReader(File.OpenRead(filePath));
            if (reader.ReadInt32() != Magic)
                return Result.Error<GraphImage>(new Error($"'{filePath}' is not a MishimaGraph database file.", "MG_FORMAT"));

            var lastTxnId = reader.ReadUInt64();
            var catalog = new MishimaGraphCatalog(ReadNames(reader), ReadNames(reader));
            var vertices = new SortedDictionary<ulong, LabelId[]>();
            for (var count = reader.ReadInt32(); count > 0; count--)
            {
                var vertexId = reader.ReadUInt64();
                vertices[vertexId] = Enumerable.Range(0, reader.ReadInt32())
                    .Select(_ => new LabelId(reader.ReadUInt32()))
                    .ToArray();
            }

            var edges = new HashSet<EdgeKey>();
            for (var count = reader.ReadInt32(); count > 0; count--)
                edges.Add(new EdgeKey(reader.ReadUInt64(), reader.ReadUInt64(), reader.ReadUInt32()));

            return Result.Success(new GraphImage(lastTxnId, catalog, vertices, edges));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return Result.Error<GraphImage>(new Error(exception.Message, "MG_IO"));
        }
    }

    private static void WriteNames(BinaryWriter writer, ImmutableArray<string> names)
    {
        writer.Write(names.Length);
        foreach (var name in names)
            writer.Write(name);
    }

    private static ImmutableArray<string> ReadNames(BinaryReader reader)
    {
        return Enumerable.Range(0, reader.ReadInt32()).Select(_ => reader.ReadString()).ToImmutableArray();
    }
}
