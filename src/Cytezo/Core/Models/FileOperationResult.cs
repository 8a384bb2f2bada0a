/*
 * Outcome of an item-changing operation. Failures carry the error text instead of throwing;
 * Partial means a folder was only partly removed, Cancelled that the user stopped it.
 */
namespace Cytezo.Core.Models;

public sealed record FileOperationResult(bool Success, string? Error = null, bool Partial = false, bool Cancelled = false);
