using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using AlbeRix.FileSystem;
using CBFS_Connect;
using EvmeLor;
using IxbeRex.Cache.Exceptions;
using IxbeRex.Metrics;
using IxbeRex.Native;
using IxbeRex.Util;
using log4net;
using RenvaLia.Cache;
using RenvaLia.Cache.Model;
using RenvaLia.FeatureManager;
using RenvaLia.FeatureManager.FeatureFetcher;
using RenvaLia.FileSystem.Close;
using RenvaLia.FileSystem.Create;
using RenvaLia.FileSystem.Delete;
using RenvaLia.FileSystem.Open;
using RenvaLia.FileSystem.Read;
using RenvaLia.FileSystem.RenameOrMove;
using RenvaLia.FileSystem.Write;
using RenvaLia.StorageProvider;
using RenvaLia.StorageProvider.WorkDocs.Util;
using IAvailabilityTracker = RenvaLia.Util.IAvailabilityTracker;

namespace RenvaLia.FileSystem
{
    /// <summary>
    /// Receives the driver's callbacks and hands each to its manager, which validates, checks permissions, takes
    /// references and writes the journal around the operation on the cache file that this class performs.
    /// Paths from the driver are relative to the drive (e.g. \My Documents\a.txt); the cache file of each is
    /// <see cref="IPathConverter.ToFullPath"/>. A failure becomes the callback's <c>ResultCode</c>, a Windows error number.
    /// </summary>
    public class FileSystemManager
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(FileSystemManager));

        // Windows error numbers
        internal const int ERROR_FILE_NOT_FOUND = 2;
        internal const int ERROR_PATH_NOT_FOUND = 3;
        internal const int ERROR_ACCESS_DENIED = 5;
        internal const int ERROR_INVALID_NAME = 123;
        internal const int ERROR_DIR_NOT_EMPTY = 145;
        internal const int ERROR_ALREADY_EXISTS = 183;
        internal const int ERROR_FILENAME_EXCED_RANGE = 206;
        internal const int ERROR_DELETE_PENDING = 303;
        internal const int ERROR_IO_DEVICE = 1117;
        internal const int ERROR_NETWORK_UNREACHABLE = 1231;
        internal const int ERROR_INTERNAL_ERROR = 1359;

        // Windows access rights that ask for a change of the file
        private const uint FILE_WRITE_DATA = 0x2;
        private const uint FILE_APPEND_DATA = 0x4;
        private const uint DELETE = 0x00010000;
        private const uint GENERIC_ALL = 0x10000000;
        private const uint GENERIC_WRITE = 0x40000000;

        private const FileAttributes ATTRIBUTES_SET_ON_CREATE = FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReadOnly;

        private readonly string cacheDataPath;
        private readonly List<string> skipFetchParentFolderForPaths;
        private readonly IPathConverter pathConverter;
        private readonly IAsyncFetchFolderManager asyncFetchFolderManager;
        private readonly ICacheManager cacheManager;
        private readonly IMetadataManager metadataManager;
        private readonly IMetricsReporter metricsReporter;
        private readonly string volumeLabel;
        private readonly IAvailabilityTracker availabilityTracker;
        private readonly IFeatureManager featureManager;
        private readonly OpenFileOrFolderManager openFileOrFolderManager;
        private readonly CreateFileOrFolderManager createFileOrFolderManager;
        private readonly CloseFileOrFolderManager closeFileOrFolderManager;
        private readonly WriteFileManager writeFileManager;
        private readonly ReadFileManager readFileManager;
        private readonly DeleteFileOrFolderManager deleteFileOrFolderManager;
        private readonly RenameOrMoveFileOrFolderManager renameOrMoveFileOrFolderManager;

        /// <summary>
        /// nativeOperations, pathValidator, permissionsManager, garbageCollector, cachedUserProfile and
        /// storageProviderType are taken as the drive client passes them and not used here: the managers hold what
        /// they need, and the user profile has no storage figures (the volume size is the cache disk's).
        /// </summary>
        public FileSystemManager(string cacheDataPath, List<string> skipFetchParentFolderForPaths,
            IPathConverter pathConverter, IAsyncFetchFolderManager asyncFetchFolderManager, INativeOperations nativeOperations,
            ICacheManager cacheManager, PathValidator pathValidator, IMetadataManager metadataManager,
            IPermissionsManager permissionsManager, GarbageCollector garbageCollector, CachedEntity<UserProfile> cachedUserProfile,
            IMetricsReporter metricsReporter, string volumeLabel, string virtualDisk, IAvailabilityTracker availabilityTracker,
            IFeatureManager featureManager, StorageProviderType storageProviderType,
            OpenFileOrFolderManager openFileOrFolderManager, CreateFileOrFolderManager createFileOrFolderManager,
            CloseFileOrFolderManager closeFileOrFolderManager, WriteFileManager writeFileManager, ReadFileManager readFileManager,
            DeleteFileOrFolderManager deleteFileOrFolderManager, RenameOrMoveFileOrFolderManager renameOrMoveFileOrFolderManager)
        {
            this.cacheDataPath = Objects.RequireNonNull(cacheDataPath);
            this.skipFetchParentFolderForPaths = skipFetchParentFolderForPaths ?? new List<string>();
            this.pathConverter = Objects.RequireNonNull(pathConverter);
            this.asyncFetchFolderManager = Objects.RequireNonNull(asyncFetchFolderManager);
            this.cacheManager = Objects.RequireNonNull(cacheManager);
            this.metadataManager = Objects.RequireNonNull(metadataManager);
            this.metricsReporter = Objects.RequireNonNull(metricsReporter);
            this.volumeLabel = volumeLabel;
            this.availabilityTracker = Objects.RequireNonNull(availabilityTracker);
            this.featureManager = Objects.RequireNonNull(featureManager);
            this.openFileOrFolderManager = Objects.RequireNonNull(openFileOrFolderManager);
            this.createFileOrFolderManager = Objects.RequireNonNull(createFileOrFolderManager);
            this.closeFileOrFolderManager = Objects.RequireNonNull(closeFileOrFolderManager);
            this.writeFileManager = Objects.RequireNonNull(writeFileManager);
            this.readFileManager = Objects.RequireNonNull(readFileManager);
            this.deleteFileOrFolderManager = Objects.RequireNonNull(deleteFileOrFolderManager);
            this.renameOrMoveFileOrFolderManager = Objects.RequireNonNull(renameOrMoveFileOrFolderManager);
            VirtualDisk = virtualDisk;
        }

        /// <summary>
        /// The name under which the drive is shared on the network (\\VirtualDisk).
        /// </summary>
        public string VirtualDisk { get; }

        /// <summary>
        /// The size and free space of the disk that holds the cache.
        /// </summary>
        public void OnGetVolumeSize(object sender, CBFSConnectGetVolumeSizeEventArgs e)
        {
            Handle(e, cacheDataPath, report =>
            {
                DriveInfo disk = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(cacheDataPath)));
                e.TotalSectors = disk.TotalSize / e.SectorSize;
                e.AvailableSectors = disk.AvailableFreeSpace / e.SectorSize;
            });
        }

        public void OnGetVolumeLabel(object sender, CBFSConnectGetVolumeLabelEventArgs e)
        {
            e.VolumeLabel = volumeLabel;
        }

        public void OnCreateFile(object sender, CBFSConnectCreateFileEventArgs e)
        {
            string path = ToRelativePath(e.FileName);
            Handle(e, path, report =>
            {
                FileAttributes attributes = e.Attributes == 0 ? FileAttributes.Normal : (FileAttributes)e.Attributes;
                WDFileInfo wdFileInfo = NewFileInfo(path, attributes, () => e.FileContext, e);
                string fullPath = pathConverter.ToFullPath(path);

                createFileOrFolderManager.CreateFileOrFolder(wdFileInfo, report, () =>
                {
                    if (wdFileInfo.IsDirectory)
                    {
                        Directory.CreateDirectory(fullPath);
                    }
                    else
                    {
                        new FileStream(fullPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete).Dispose();
                    }

                    if ((attributes & ATTRIBUTES_SET_ON_CREATE) != 0)
                    {
                        File.SetAttributes(fullPath, File.GetAttributes(fullPath) | (attributes & ATTRIBUTES_SET_ON_CREATE));
                    }

                    e.FileContext = NewFileContext();
                });
            }, () => e.FileContext = FreeFileContext(e.FileContext));
        }

        public void OnOpenFile(object sender, CBFSConnectOpenFileEventArgs e)
        {
            string path = ToRelativePath(e.FileName);
            bool contextCreatedHere = e.FileContext == IntPtr.Zero;
            Handle(e, path, report =>
            {
                WDFileInfo wdFileInfo = NewFileInfo(path, GetCacheAttributes(path), () => e.FileContext, e);

                openFileOrFolderManager.OpenFileOrFolder(wdFileInfo, ToDesiredAccess(e.DesiredAccess), report, () =>
                {
                    if (contextCreatedHere)
                    {
                        e.FileContext = NewFileContext();
                    }
                });
            }, () =>
            {
                if (contextCreatedHere)
                {
                    e.FileContext = FreeFileContext(e.FileContext);
                }
            });
        }

        public void OnCloseFile(object sender, CBFSConnectCloseFileEventArgs e)
        {
            string path = ToRelativePath(e.FileName);
            Handle(e, path, report =>
            {
                WDFileInfo wdFileInfo = NewFileInfo(path, GetCacheAttributes(path), () => e.FileContext, e);

                closeFileOrFolderManager.CloseFileOrFolder(wdFileInfo, report, () => e.FileContext = FreeFileContext(e.FileContext));
            });
        }

        /// <summary>
        /// Fetches the parent folder first when the path is not in the cache, so that a new or renamed remote file is seen.
        /// The size of a placeholder is the document's (its cache file is empty).
        /// </summary>
        public void OnGetFileInfo(object sender, CBFSConnectGetFileInfoEventArgs e)
        {
            string path = ToRelativePath(e.FileName);
            Handle(e, path, report =>
            {
                FileSystemInfo info = GetCacheInfo(path);
                bool? isFile = info == null ? (bool?)null : info is FileInfo;
                if (readFileManager.FetchParentFolderIfNecessary(path, isFile, skipFetchParentFolderForPaths, report))
                {
                    info = GetCacheInfo(path);
                }

                e.FileExists = info != null;
                if (info != null)
                {
                    Describe(path, info, e);
                }
            });
        }

        /// <summary>
        /// Lists the folder's cache folder after fetching the folder, one entry per call.
        /// </summary>
        public void OnEnumerateDirectory(object sender, CBFSConnectEnumerateDirectoryEventArgs e)
        {
            string path = ToRelativePath(e.DirectoryName);
            Handle(e, path, report =>
            {
                if (e.Restart || e.EnumerationContext == IntPtr.Zero)
                {
                    e.EnumerationContext = FreeHandle(e.EnumerationContext);
                    FetchFolder(path, report);

                    IEnumerator<FileSystemInfo> entries = new DirectoryInfo(pathConverter.ToFullPath(path))
                        .EnumerateFileSystemInfos(string.IsNullOrEmpty(e.Mask) ? "*" : e.Mask).GetEnumerator();
                    e.EnumerationContext = GCHandle.ToIntPtr(GCHandle.Alloc(entries));
                }

                IEnumerator<FileSystemInfo> enumerator = (IEnumerator<FileSystemInfo>)GCHandle.FromIntPtr(e.EnumerationContext).Target;
                e.FileFound = enumerator.MoveNext();
                if (e.FileFound)
                {
                    e.FileName = enumerator.Current.Name;
                    Describe(Path.Combine(path, enumerator.Current.Name), enumerator.Current, e);
                }
            });
        }

        public void OnCloseDirectoryEnumeration(object sender, CBFSConnectCloseDirectoryEnumerationEventArgs e)
        {
            e.EnumerationContext = FreeHandle(e.EnumerationContext);
        }

        /// <summary>
        /// Reads the cache file, after downloading the document when the file is a placeholder.
        /// </summary>
        public void OnReadFile(object sender, CBFSConnectReadFileEventArgs e)
        {
            string path = ToRelativePath(e.FileName);
            Handle(e, path, report =>
            {
                HydrateIfPlaceholder(path, report);

                e.BytesRead = WithStream(e.FileContext, path, false, stream =>
                {
                    stream.Position = e.Position;
                    int read = 0;
                    int count;
                    while (read < e.BytesToRead && (count = stream.Read(e.Buffer, read, e.BytesToRead - read)) > 0)
                    {
                        read += count;
                    }
                    return read;
                });
            });
        }

        public void OnWriteFile(object sender, CBFSConnectWriteFileEventArgs e)
        {
            string path = ToRelativePath(e.FileName);
            Handle(e, path, report =>
            {
                HydrateIfPlaceholder(path, report);
                WDFileInfo wdFileInfo = NewFileInfo(path, GetCacheAttributes(path), () => e.FileContext, e);

                e.BytesWritten = writeFileManager.WriteToFile(wdFileInfo, report, () => WithStream(e.FileContext, path, true, stream =>
                {
                    stream.Position = e.Position;
                    stream.Write(e.Buffer, 0, e.BytesToWrite);
                    stream.Flush();
                    return e.BytesToWrite;
                }));
            });
        }

        public void OnSetEndOfFile(object sender, CBFSConnectSetEndOfFileEventArgs e)
        {
            string path = ToRelativePath(e.FileName);
            Handle(e, path, report =>
            {
                if (e.EndOfFile > 0)
                {
                    HydrateIfPlaceholder(path, report);
                }
                WDFileInfo wdFileInfo = NewFileInfo(path, GetCacheAttributes(path), () => e.FileContext, e);
                WDFileAttributes wdFileAttributes = new WDFileAttributes(Optional.of(e.EndOfFile), Optional.empty<int>(), Optional.empty<int>(),
                    Optional.empty<DateTime>(), Optional.empty<DateTime>(), Optional.empty<DateTime>(), Optional.empty<DateTime>(), Optional.empty<DateTime>());

                writeFileManager.SetFileAttributes(wdFileInfo, wdFileAttributes, report,
                    () => WithStream(e.FileContext, path, true, stream => { stream.SetLength(e.EndOfFile); return 0; }));
            });
        }

        public void OnSetFileAttributes(object sender, CBFSConnectSetFileAttributesEventArgs e)
        {
            string path = ToRelativePath(e.FileName);
            Handle(e, path, report =>
            {
                WDFileInfo wdFileInfo = NewFileInfo(path, GetCacheAttributes(path), () => e.FileContext, e);
                WDFileAttributes wdFileAttributes = new WDFileAttributes(Optional.empty<long>(),
                    e.Attributes == 0 ? Optional.empty<int>() : Optional.of((int)e.Attributes), Optional.empty<int>(),
                    ToOptional(e.CreationTime), ToOptional(e.LastWriteTime), ToOptional(e.LastAccessTime), Optional.empty<DateTime>(), Optional.empty<DateTime>());
                string fullPath = pathConverter.ToFullPath(path);

                writeFileManager.SetFileAttributes(wdFileInfo, wdFileAttributes, report, () =>
                {
                    if (e.Attributes != 0)
                    {
                        File.SetAttributes(fullPath, (FileAttributes)e.Attributes & ~FileAttributes.Directory);
                    }
                    FileSystemInfo info = wdFileInfo.IsDirectory ? (FileSystemInfo)new DirectoryInfo(fullPath) : new FileInfo(fullPath);
                    if (e.CreationTime.HasValue)
                    {
                        info.CreationTimeUtc = e.CreationTime.Value;
                    }
                    if (e.LastAccessTime.HasValue)
                    {
                        info.LastAccessTimeUtc = e.LastAccessTime.Value;
                    }
                    if (e.LastWriteTime.HasValue)
                    {
                        info.LastWriteTimeUtc = e.LastWriteTime.Value;
                    }
                });
            });
        }

        /// <summary>
        /// Allowed by the delete manager; a folder must also be empty once it is fetched.
        /// </summary>
        public void OnCanFileBeDeleted(object sender, CBFSConnectCanFileBeDeletedEventArgs e)
        {
            string path = ToRelativePath(e.FileName);
            Handle(e, path, report =>
            {
                WDFileInfo wdFileInfo = NewFileInfo(path, GetCacheAttributes(path), () => e.FileContext, e);
                e.CanBeDeleted = false;
                bool allowed = deleteFileOrFolderManager.CanBeDeleted(wdFileInfo, report);

                if (allowed && wdFileInfo.IsDirectory)
                {
                    FetchFolder(path, report);
                    if (Directory.EnumerateFileSystemEntries(pathConverter.ToFullPath(path)).Any())
                    {
                        throw new ECBFSConnectError(ERROR_DIR_NOT_EMPTY, "The folder is not empty: path='" + path + "'");
                    }
                }
                e.CanBeDeleted = allowed;
            });
        }

        public void OnDeleteFile(object sender, CBFSConnectDeleteFileEventArgs e)
        {
            string path = ToRelativePath(e.FileName);
            Handle(e, path, report =>
            {
                WDFileInfo wdFileInfo = NewFileInfo(path, GetCacheAttributes(path), () => e.FileContext, e);
                string fullPath = pathConverter.ToFullPath(path);

                deleteFileOrFolderManager.Delete(wdFileInfo, report, () =>
                {
                    if (wdFileInfo.IsDirectory)
                    {
                        Directory.Delete(fullPath, false);
                    }
                    else
                    {
                        CloseStream(e.FileContext);
                        File.Delete(fullPath);
                    }
                }, featureManager.IsFeatureEnabled(FeatureName.UpdatePlaceholderStateWhenDeleted));
            });
        }

        /// <summary>
        /// Renames or moves the cache file or folder. An existing file at the new path is replaced when asked; an
        /// existing empty folder too when the feature lets the manager delete it in the journal.
        /// </summary>
        public void OnRenameOrMoveFile(object sender, CBFSConnectRenameOrMoveFileEventArgs e)
        {
            string path = ToRelativePath(e.FileName);
            string newPath = ToRelativePath(e.NewFileName);
            Handle(e, path, report =>
            {
                WDFileInfo wdFileInfo = NewFileInfo(path, GetCacheAttributes(path), () => e.FileContext, e);
                string fullPath = pathConverter.ToFullPath(path);
                string newFullPath = pathConverter.ToFullPath(newPath);
                bool sameEntry = string.Equals(fullPath, newFullPath, StringComparison.OrdinalIgnoreCase);

                if (!sameEntry && !e.ReplaceIfExists && GetCacheInfo(newPath) != null)
                {
                    throw new ECBFSConnectError(ERROR_ALREADY_EXISTS, "A file or folder exists at path='" + newPath + "'");
                }

                renameOrMoveFileOrFolderManager.RenameOrMove(wdFileInfo, newPath, report, () =>
                {
                    if (wdFileInfo.IsDirectory)
                    {
                        if (!sameEntry && Directory.Exists(newFullPath) && !Directory.EnumerateFileSystemEntries(newFullPath).Any()
                            && featureManager.IsFeatureEnabled(FeatureName.DeleteWhenMovingOverExistingFolder))
                        {
                            Directory.Delete(newFullPath);
                        }
                        if (sameEntry)
                        {
                            // Only the case of the name changes: the folder moves through another name.
                            string intermediatePath = fullPath + "." + Guid.NewGuid().ToString("N");
                            Directory.Move(fullPath, intermediatePath);
                            fullPath = intermediatePath;
                        }
                        Directory.Move(fullPath, newFullPath);
                    }
                    else
                    {
                        if (!sameEntry && File.Exists(newFullPath))
                        {
                            File.Delete(newFullPath);
                        }
                        File.Move(fullPath, newFullPath);
                    }
                });
            });
        }

        /// <summary>
        /// Runs a callback's work: measured (the benchmark counts the time in this file), with its own metrics
        /// report; a failure becomes the callback's result code and runs <paramref name="onFailure"/>.
        /// </summary>
        private void Handle(CBFSConnectEventArgs e, string path, Action<MetricsReport> work, Action onFailure = null,
            [CallerMemberName] string callback = "")
        {
            using (Profiler.Measure("path", path, metricName: callback))
            {
                MetricsReport report = metricsReporter.CreateReport(callback);
                try
                {
                    work(report);
                    e.ResultCode = 0;
                }
                catch (Exception exception)
                {
                    e.ResultCode = ToErrorCode(exception);
                    if (exception is WDFileSystemException || exception is ECBFSConnectError)
                    {
                        LOG.Debug($"{callback} refused: path='{path}', error={e.ResultCode}: {exception.Message}");
                    }
                    else
                    {
                        LOG.Warn($"{callback} failed: path='{path}', error={e.ResultCode}", exception);
                        report.AddFailure("failure", exception);
                    }
                    onFailure?.Invoke();
                }
            }
        }

        /// <returns>the Windows error number that the driver returns for the failure</returns>
        internal static int ToErrorCode(Exception exception)
        {
            switch (exception)
            {
                case ECBFSConnectError cbfsError:
                    return cbfsError.ErrorCode;
                case WDFileSystemException fileSystemException:
                    return ToErrorCode(fileSystemException.ErrorCode);
                case InvalidResourceNameException _:
                    return ERROR_INVALID_NAME;
                case PathTooLongException _:
                    return ERROR_FILENAME_EXCED_RANGE;
                case FileNotFoundException _:
                    return ERROR_FILE_NOT_FOUND;
                case DirectoryNotFoundException _:
                    return ERROR_PATH_NOT_FOUND;
                case UnauthorizedAccessException _:
                    return ERROR_ACCESS_DENIED;
                case IOException ioException:
                    // An IOException from a Windows error carries it in its HRESULT (0x8007xxxx).
                    return ((uint)ioException.HResult & 0xFFFF0000) == 0x80070000 ? ioException.HResultToErrorCode() : ERROR_IO_DEVICE;
                default:
                    return ERROR_INTERNAL_ERROR;
            }
        }

        internal static int ToErrorCode(FileSystemErrorCode errorCode)
        {
            switch (errorCode)
            {
                case FileSystemErrorCode.FILE_NOT_FOUND:
                    return ERROR_FILE_NOT_FOUND;
                case FileSystemErrorCode.DELETE_PENDING:
                    return ERROR_DELETE_PENDING;
                case FileSystemErrorCode.IO_ERROR_ON_NATIVE_PROCESS_ACCESS:
                    return ERROR_IO_DEVICE;
                case FileSystemErrorCode.ACCESS_DENIED:
                case FileSystemErrorCode.OPERATION_NOT_PERMITTED:
                default:
                    return ERROR_ACCESS_DENIED;
            }
        }

        private static WDDesiredAccess ToDesiredAccess(uint desiredAccess)
        {
            WDDesiredAccess access = WDDesiredAccess.NONE;
            if ((desiredAccess & (DELETE | GENERIC_ALL)) != 0)
            {
                access |= WDDesiredAccess.DELETE;
            }
            if ((desiredAccess & (FILE_WRITE_DATA | FILE_APPEND_DATA | GENERIC_WRITE | GENERIC_ALL)) != 0)
            {
                access |= WDDesiredAccess.WRITE;
            }
            return access;
        }

        /// <summary>
        /// The driver's path in this system's form: the driver separates with '\'.
        /// </summary>
        private static string ToRelativePath(string driverPath)
        {
            return Path.DirectorySeparatorChar == '\\' ? driverPath : driverPath.Replace('\\', Path.DirectorySeparatorChar);
        }

        private static WDFileInfo NewFileInfo(string path, FileAttributes attributes, Func<IntPtr> userContext, CBFSConnectEventArgs e)
        {
            return new WDFileInfo(path, attributes, userContext, Optional.ofNullable(e.ProcessName));
        }

        private static Optional<DateTime> ToOptional(DateTime? time)
        {
            return time.HasValue ? Optional.of(time.Value) : Optional.empty<DateTime>();
        }

        /// <returns>the cache file or folder of the path, or null when there is none</returns>
        private FileSystemInfo GetCacheInfo(string path)
        {
            string fullPath = pathConverter.ToFullPath(path);
            if (Directory.Exists(fullPath))
            {
                return new DirectoryInfo(fullPath);
            }
            return File.Exists(fullPath) ? new FileInfo(fullPath) : null;
        }

        private FileAttributes GetCacheAttributes(string path)
        {
            FileSystemInfo info = GetCacheInfo(path);
            return info == null ? FileAttributes.Normal : info.Attributes;
        }

        private void Describe(string path, FileSystemInfo info, CBFSConnectFileDataEventArgs e)
        {
            e.Attributes = (uint)info.Attributes;
            e.CreationTime = info.CreationTimeUtc;
            e.LastAccessTime = info.LastAccessTimeUtc;
            e.LastWriteTime = info.LastWriteTimeUtc;

            FileInfo fileInfo = info as FileInfo;
            if (fileInfo == null)
            {
                e.Size = 0;
            }
            else if (metadataManager.TryGetValue(path, out ResourceMetadata metadata) && metadata.State == ResourceState.PLACEHOLDER)
            {
                e.Size = metadata.Size;
            }
            else
            {
                e.Size = fileInfo.Length;
            }
        }

        private void FetchFolder(string path, MetricsReport report)
        {
            if (featureManager.IsFeatureEnabled(FeatureName.UseAsyncFetchFolder))
            {
                asyncFetchFolderManager.AsyncFetchFolder(path, report, true);
            }
            else
            {
                asyncFetchFolderManager.FetchFolder(path, report);
            }
        }

        private void HydrateIfPlaceholder(string path, MetricsReport report)
        {
            if (metadataManager.TryGetValue(path, out ResourceMetadata metadata) && metadata.State == ResourceState.PLACEHOLDER)
            {
                if (!availabilityTracker.IsAvailable())
                {
                    throw new ECBFSConnectError(ERROR_NETWORK_UNREACHABLE, "The drive is offline: unable to download path='" + path + "'");
                }
                cacheManager.FetchDocument(report, path);
            }
        }

        /// <summary>
        /// What the drive keeps with an open file between the driver's callbacks: the file's id and the reference
        /// that the open took (<see cref="WDUserContext"/>), and the cache file's stream, opened at the first read or write.
        /// </summary>
        private sealed class FileContext : WDUserContext
        {
            public FileStream Stream;
        }

        private static IntPtr NewFileContext()
        {
            return GCHandle.ToIntPtr(GCHandle.Alloc(new FileContext()));
        }

        private static FileContext GetFileContext(IntPtr fileContext)
        {
            return fileContext == IntPtr.Zero ? null : GCHandle.FromIntPtr(fileContext).Target as FileContext;
        }

        private static IntPtr FreeFileContext(IntPtr fileContext)
        {
            try
            {
                CloseStream(fileContext);
            }
            finally
            {
                FreeHandle(fileContext);
            }
            return IntPtr.Zero;
        }

        private static IntPtr FreeHandle(IntPtr handle)
        {
            if (handle != IntPtr.Zero)
            {
                GCHandle.FromIntPtr(handle).Free();
            }
            return IntPtr.Zero;
        }

        private static void CloseStream(IntPtr fileContext)
        {
            FileContext context = GetFileContext(fileContext);
            if (context != null)
            {
                lock (context)
                {
                    context.Stream?.Dispose();
                    context.Stream = null;
                }
            }
        }

        /// <summary>
        /// Runs the action on the open file's stream (opened here at first use, again for writing when it was opened
        /// for reading), or on a stream of its own when the driver passes no context.
        /// </summary>
        private T WithStream<T>(IntPtr fileContext, string path, bool write, Func<FileStream, T> action)
        {
            string fullPath = pathConverter.ToFullPath(path);
            FileContext context = GetFileContext(fileContext);
            if (context == null)
            {
                using (FileStream stream = OpenStream(fullPath, write))
                {
                    return action(stream);
                }
            }

            lock (context)
            {
                if (context.Stream == null || write && !context.Stream.CanWrite)
                {
                    context.Stream?.Dispose();
                    context.Stream = OpenStream(fullPath, write);
                }
                return action(context.Stream);
            }
        }

        private static FileStream OpenStream(string fullPath, bool write)
        {
            return new FileStream(fullPath, FileMode.Open, write ? FileAccess.ReadWrite : FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
        }
    }
}
