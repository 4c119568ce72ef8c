// Part of the stand-in simulator: serves its log folder over FTP through the served .NET file
// system, refusing every change.
using FubarDev.FtpServer;
using FubarDev.FtpServer.BackgroundTransfer;
using FubarDev.FtpServer.FileSystem;
using FubarDev.FtpServer.FileSystem.DotNet;

namespace VeosSimulatorStandIn;

internal sealed class ReadOnlyFileSystemFactory(string rootPath) : IFileSystemClassFactory
{
    public Task<IUnixFileSystem> Create(IAccountInformation accountInformation) =>
        Task.FromResult<IUnixFileSystem>(new ReadOnlyFileSystem(new DotNetFileSystem(rootPath, false)));
}

internal sealed class ReadOnlyFileSystem(IUnixFileSystem fileSystem) : IUnixFileSystem
{
    public bool SupportsAppend => false;

    public bool SupportsNonEmptyDirectoryDelete => false;

    public StringComparer FileSystemEntryComparer => fileSystem.FileSystemEntryComparer;

    public IUnixDirectoryEntry Root => fileSystem.Root;

    public Task<IReadOnlyList<IUnixFileSystemEntry>> GetEntriesAsync(IUnixDirectoryEntry directoryEntry, CancellationToken cancellationToken) =>
        fileSystem.GetEntriesAsync(directoryEntry, cancellationToken);

    public Task<IUnixFileSystemEntry?> GetEntryByNameAsync(IUnixDirectoryEntry directoryEntry, string name, CancellationToken cancellationToken) =>
        fileSystem.GetEntryByNameAsync(directoryEntry, name, cancellationToken);

    public Task<Stream> OpenReadAsync(IUnixFileEntry fileEntry, long startPosition, CancellationToken cancellationToken) =>
        fileSystem.OpenReadAsync(fileEntry, startPosition, cancellationToken);

    public Task<IUnixFileSystemEntry> MoveAsync(IUnixDirectoryEntry parent, IUnixFileSystemEntry source, IUnixDirectoryEntry target, string fileName, CancellationToken cancellationToken) =>
        throw ReadOnly();

    public Task UnlinkAsync(IUnixFileSystemEntry entry, CancellationToken cancellationToken) => throw ReadOnly();

    public Task<IUnixDirectoryEntry> CreateDirectoryAsync(IUnixDirectoryEntry targetDirectory, string directoryName, CancellationToken cancellationToken) =>
        throw ReadOnly();

    public Task<IBackgroundTransfer?> AppendAsync(IUnixFileEntry fileEntry, long? startPosition, Stream data, CancellationToken cancellationToken) =>
        throw ReadOnly();

    public Task<IBackgroundTransfer?> CreateAsync(IUnixDirectoryEntry targetDirectory, string fileName, Stream data, CancellationToken cancellationToken) =>
        throw ReadOnly();

    public Task<IBackgroundTransfer?> ReplaceAsync(IUnixFileEntry fileEntry, Stream data, CancellationToken cancellationToken) =>
        throw ReadOnly();

    public Task<IUnixFileSystemEntry> SetMacTimeAsync(IUnixFileSystemEntry entry, DateTimeOffset? modify, DateTimeOffset? access, DateTimeOffset? create, CancellationToken cancellationToken) =>
        throw ReadOnly();

    private static UnauthorizedAccessException ReadOnly() => new("The log folder is read-only.");
}
