// Stand-in for the Windows Runtime storage members that the SDK calls, over System.IO. The
// Pictures library is the user's Pictures folder, made if missing.
using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Storage;

namespace Windows.Storage
{
    /// <summary>
    /// Each stream opened here is a new FileStream shared for reading and writing, and opening one
    /// for write does not truncate the file.
    /// </summary>
    public enum FileAccessMode
    {
        Read = 0,
    }

    public enum CreationCollisionOption
    {
        OpenIfExists = 3,
    }

    public sealed class StorageFile
    {
        internal StorageFile(string path)
        {
            Path = path;
        }

        internal string Path { get; }

        public static Task<StorageFile> GetFileFromPathAsync(string path)
        {
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("The system cannot find the file specified.", path);
            }
            return Task.FromResult(new StorageFile(System.IO.Path.GetFullPath(path)));
        }

        public Task<Stream> OpenAsync(FileAccessMode accessMode)
        {
            return Task.FromResult<Stream>(new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        }
    }

    public sealed class StorageFolder
    {
        private readonly string _path;

        internal StorageFolder(string path)
        {
            _path = path;
        }

        /// <summary>
        /// options is ignored; opening an existing file or creating a missing one is what
        /// OpenIfExists asks of the Windows Runtime.
        /// </summary>
        public Task<StorageFile> CreateFileAsync(string desiredName, CreationCollisionOption options)
        {
            string path = System.IO.Path.Combine(_path, desiredName);
            using (new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
            {
            }
            return Task.FromResult(new StorageFile(path));
        }
    }

    public static class KnownFolders
    {
        public static StorageFolder PicturesLibrary
        {
            get
            {
                string path = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures, Environment.SpecialFolderOption.DoNotVerify);
                Directory.CreateDirectory(path);
                return new StorageFolder(path);
            }
        }
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStorageExtensions
    {
        public static Task<Stream> OpenStreamForWriteAsync(this StorageFile windowsRuntimeFile)
        {
            return Task.FromResult<Stream>(new FileStream(windowsRuntimeFile.Path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite));
        }
    }
}
