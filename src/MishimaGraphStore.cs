/*
 * Creates or opens MishimaGraph live database files and wraps each resulting database in a new
 * MishimaGraphSession that owns it. Every entry point first trims the path and rejects a blank
 * one. Create also trims the initial label and edge-type names. OpenOrCreate chooses Open or
 * Create depending on whether the file exists, and when it creates a file it supplies no initial
 * names. Factory errors without a code are rewrapped as GraphErrors errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MishimaGraph;

namespace Robotico.Graph.MishimaGraph;

using Robotico.Result;
using Robotico.Result.Errors;

/// <summary>
/// Factory and file lifecycle for MishimaGraph-backed graph sessions.
/// </summary>
public sealed class MishimaGraphStore : IGraphStore
{
    public Result<IGraphSession> Create(
        string databaseFilePath,
        IReadOnlyList<string>? initialLabels = null,
        IReadOnlyList<string>? initialEdgeTypes = null)
    {
        var path = RequirePath(databaseFilePath);
        if (!path.IsSuccess(out var filePath, out var pathError))
            return Result.Error<IGraphSession>(pathError);

        // Names are only trimmed here. Blank or repeated entries reach the factory as they are,
        // and a null list becomes an empty array.
        var labels = NormalizeNames(initialLabels);
        var edgeTypes = NormalizeNames(initialEdgeTypes);
        var options = new MishimaGraphCreateLiveOptions(
            filePath,
            labels,
            edgeTypes,
            null);

        var created = MishimaGraphLiveDatabaseFactory.TryCreateLive(options);
        if (!created.IsSuccess(out var database, out var createError))
            return Result.Error<IGraphSession>(Map(createError));

        return TransferSession(database);
    }

    public Result<IGraphSession> Open(string databaseFilePath)
    {
        var path = RequirePath(databaseFilePath);
        if (!path.IsSuccess(out var filePath, out var pathError))
            return Result.Error<IGraphSession>(pathError);

        var options = new MishimaGraphLiveOpenOptions(filePath);
        var opened = MishimaGraphLiveDatabaseFactory.TryOpenLive(options);
        if (!opened.IsSuccess(out var database, out var openError))
            return Result.Error<IGraphSession>(Map(openError));

        return TransferSession(database);
    }

    public Result<IGraphSession> OpenOrCreate(string databaseFilePath)
    {
        var path = RequirePath(databaseFilePath);
        if (!path.IsSuccess(out var filePath, out var pathError))
            return Result.Error<IGraphSession>(pathError);

        // The path is already trimmed at this point, and Open or Create validates it once more.
        // Create is called without initial labels or edge types, so the caller must register those
        // afterwards through the session.
        return File.Exists(filePath)
            ? Open(filePath)
            : Create(filePath);
    }

    /// <summary>
    /// From here the session owns the database, and disposing the returned session closes it.
    /// </summary>
    private static Result<IGraphSession> TransferSession(MishimaGraphLiveDatabase database)
    {
        return Result.Success<IGraphSession>(new MishimaGraphSession(database));
    }

    private static Result<string> RequirePath(string? databaseFilePath)
    {
        return string.IsNullOrWhiteSpace(databaseFilePath)
            ? Result.Error<string>(GraphErrors.Error("Database path is required.", "GR_INVALID_ARGUMENT"))
            : Result.Success<string>(databaseFilePath.Trim());
    }

    private static string[] NormalizeNames(IReadOnlyList<string>? names)
    {
        if (names == null || names.Count == 0)
            return Array.Empty<string>();

        var normalized = new string[names.Count];
        for (var index = 0; index < names.Count; index++)
            normalized[index] = names[index].Trim();

        return normalized;
    }

    /// <summary>
    /// Unlike the session's Map, this checks IsNullOrEmpty, so a code made only of whitespace is
    /// kept as it is rather than replaced.
    /// </summary>
    private static IError Map(IError error)
    {
        return string.IsNullOrEmpty(error.Code)
            ? GraphErrors.Error(error.Message)
            : error;
    }
}
