/*
 * Contract for item-changing operations, each asynchronous, cancellable and returning a
 * FileOperationResult; CreateFolderAsync takes the parent node plus the new name.
 */
using System.Threading;
using System.Threading.Tasks;
using Cytezo.Core.Models;

namespace Cytezo.Core.Operations;

public interface IFileOperationService
{
    Task<FileOperationResult> RecycleAsync(FileSystemNode node, CancellationToken ct);
    Task<FileOperationResult> DeleteForeverAsync(FileSystemNode node, CancellationToken ct);
    Task<FileOperationResult> RenameAsync(FileSystemNode node, string newName, CancellationToken ct);
    Task<FileOperationResult> CreateFolderAsync(FileSystemNode parent, string name, CancellationToken ct);
}
