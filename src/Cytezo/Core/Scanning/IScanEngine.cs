/*
 * Contract for a named scanner walking a tree from root, reporting progress.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Cytezo.Core.Models;

namespace Cytezo.Core.Scanning;

public interface IScanEngine
{
    string Name { get; }
    Task<ScanResult> ScanAsync(string root, IProgress<ScanProgress> progress, CancellationToken ct);
}
