/*
 * What a scan engine hands back: the linked, aggregated tree, the flat node list, the paths it
 * could not read, its run time and name, and, when the coordinator fell back, why.
 */
namespace Cytezo.Core.Models;

public sealed record ScanResult(
    FileSystemNode? Root,
    IReadOnlyList<FileSystemNode> Nodes,
    IReadOnlyList<string> Errors,
    TimeSpan Elapsed,
    string EngineName,
    string? FallbackReason = null);
