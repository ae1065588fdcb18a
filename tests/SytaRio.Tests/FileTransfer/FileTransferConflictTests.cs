/*
 * Checks how FileTransferService settles a name clash. A source x.jpg holding "new" is copied or
 * moved onto a target x.jpg holding "old", and a conflict service answers with a fixed action
 * while recording each request. Each case asserts the text left at x.jpg, what landed at "x
 * (2).jpg", whether the source still exists and whether the source is reported as skipped. All
 * collaborators apart from the conflict service are proxies that return null from getters and
 * throw on any other call.
 */
using System.Reflection;
using Microsoft.Extensions.Logging.Abstractions;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services;
using Xunit;

namespace SytaRio.Tests.FileTransfer;

/// <summary>
/// A file copied or moved onto a name that is taken goes the way the conflict service answers.
/// </summary>
public sealed class FileTransferConflictTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own root under the temp path, with "in" and "out" folders
    /// beneath it.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "sytario-transfer-" + Guid.NewGuid().ToString("N"));
    private readonly string _source;
    private readonly string _target;

    public FileTransferConflictTests()
    {
        _source = Directory.CreateDirectory(Path.Combine(_root, "in")).FullName;
        _target = Directory.CreateDirectory(Path.Combine(_root, "out")).FullName;
    }

    public void Dispose()
    {
        try { Directory.Delete(_root, recursive: true); } catch (IOException) { }
    }

    /// <summary>
    /// Each row gives move, answer, the text at x.jpg afterwards, the text at x (2).jpg or null,
    /// and whether the source remains. For example, a move answered KeepBothByRenaming puts "new"
    /// at x (2).jpg and removes the source, while a copy answered BatchOverwriteOriginals replaces
    /// "old" with "new".
    /// </summary>
    [Theory]
    [InlineData(false, FileTransferConflictAction.Skip, "old", null, true)]
    [InlineData(false, FileTransferConflictAction.KeepBothByRenaming, "old", "new", true)]
    [InlineData(false, FileTransferConflictAction.BatchOverwriteOriginals, "new", null, true)]
    [InlineData(true, FileTransferConflictAction.KeepBothByRenaming, "old", "new", false)]
    [InlineData(true, FileTransferConflictAction.Skip, "old", null, true)]
    public async Task A_name_conflict_is_resolved_as_the_conflict_service_answers(
        bool move, FileTransferConflictAction answer, string expectedAtName, string? expectedRenamed, bool sourceRemains)
    {
        var sourceFile = Path.Combine(_source, "x.jpg");
        await File.WriteAllTextAsync(sourceFile, "new");
        await File.WriteAllTextAsync(Path.Combine(_target, "x.jpg"), "old");
        var conflicts = new AnsweringConflictService(answer);
        var service = new FileTransferService(
            Fake<IThumbnailService>(), Fake<ILibraryService>(), Fake<ICatalogService>(), Fake<IFileMetadataService>(),
            conflicts, Fake<IAttributionQueueService>(), Fake<ISearchIndexService>(), NullLogger<FileTransferService>.Instance);

        var result = await service.TransferAsync([sourceFile], _target, move);

        // Exactly one conflict is raised for the single file, and it reports the destination as
        // existing.
        var request = Assert.Single(conflicts.Requests);
        Assert.True(request.DestinationFileExists);
        Assert.Equal(expectedAtName, await File.ReadAllTextAsync(Path.Combine(_target, "x.jpg")));
        var renamed = Path.Combine(_target, "x (2).jpg");
        Assert.Equal(expectedRenamed, File.Exists(renamed) ? await File.ReadAllTextAsync(renamed) : null);
        Assert.Equal(sourceRemains, File.Exists(sourceFile));
        // Only the Skip answer puts the source among the skipped paths.
        Assert.Equal(answer == FileTransferConflictAction.Skip, result.SkippedSourcePaths.Contains(sourceFile));
    }

    /// <summary>
    /// Records every request and answers each one with the action it was built with.
    /// </summary>
    private sealed class AnsweringConflictService(FileTransferConflictAction action) : IFileTransferConflictResolutionService
    {
        public List<FileTransferConflictRequest> Requests { get; } = [];

        public Task<FileTransferConflictResolution> ResolveConflictAsync(FileTransferConflictRequest request, CancellationToken ct = default)
        {
            Requests.Add(request);
            return Task.FromResult(new FileTransferConflictResolution { Action = action });
        }
    }

    /// <summary>
    /// A collaborator the transfer may consult but this test does not look at: properties read as
    /// null, and anything asked of it fails (the service logs and carries on).
    /// </summary>
    private static T Fake<T>() where T : class => DispatchProxy.Create<T, Unused>();

    public class Unused : DispatchProxy
    {
        /// <summary>
        /// Property getters return null; any other method throws NotSupportedException carrying the
        /// method's name.
        /// </summary>
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
            => targetMethod!.Name.StartsWith("get_", StringComparison.Ordinal)
                ? null
                : throw new NotSupportedException(targetMethod.Name);
    }
}
