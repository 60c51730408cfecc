/*
 * Result records for memory reads and writes, each pairing a success flag with an error message;
 * static factories fill the other fields, so callers should check Succeeded before using the
 * payload.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace Syderio.Modules.AiAssistant.Services;

public sealed record FloMemoryReadResult(bool Succeeded, string Error)
{
    /// <summary>
    /// On success, Error is an empty string, not null.
    /// </summary>
    public static FloMemoryReadResult Success() => new(true, "");
    public static FloMemoryReadResult Failure(string error) => new(false, error);
}

public sealed record FloMemoryRowsReadResult<T>(bool Succeeded, IReadOnlyList<T> Rows, string Error)
{
    public static FloMemoryRowsReadResult<T> Success(IReadOnlyList<T> rows) =>
        new(true, rows, "");

    /// <summary>
    /// Failure hands back an empty array, so Rows is never null even when the read failed.
    /// </summary>
    public static FloMemoryRowsReadResult<T> Failure(string error) => new(false, Array.Empty<T>(), error);
}

internal sealed record FloMemoryWriteResult(bool Succeeded, Guid Id, string Status, string Error)
{
    public static FloMemoryWriteResult Success(Guid id, string status = "") =>
        new(true, id, status, "");

    /// <summary>
    /// Failure sets Id to Guid.Empty and Status to empty.
    /// </summary>
    public static FloMemoryWriteResult Failure(string error) =>
        new(false, Guid.Empty, "", error);
}
