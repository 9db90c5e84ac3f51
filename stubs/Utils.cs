// Stand-in for the service's utility library: file operations over System.IO, argument checks and
// a scoped monitor lock.
using System;
using System.IO;
using System.Threading;

namespace Google.Hpe.Utils
{
    public interface IFile
    {
        void Close();
    }

    public interface IIoOperations
    {
        void CreateDirectory(string path);
        IFile CreateFile(string path);
        bool DirectoryExists(string path);
        string[] GetFiles(string directory);
        string[] GetFiles(string directory, string searchPattern);
        string GetFileName(string path);
        void DeleteFile(string path);
    }

    public sealed class IoOperations : IIoOperations
    {
        public void CreateDirectory(string path) => Directory.CreateDirectory(path);

        public IFile CreateFile(string path) => new StreamFile(File.Create(path));

        public bool DirectoryExists(string path) => Directory.Exists(path);

        public string[] GetFiles(string directory) => Directory.GetFiles(directory);

        public string[] GetFiles(string directory, string searchPattern) => Directory.GetFiles(directory, searchPattern);

        public string GetFileName(string path) => Path.GetFileName(path);

        public void DeleteFile(string path) => File.Delete(path);

        private sealed class StreamFile : IFile
        {
            private readonly Stream _stream;

            public StreamFile(Stream stream) => _stream = stream;

            public void Close() => _stream.Dispose();
        }
    }

    public static class Require
    {
        public static T NotNull<T>(T value) => value ?? throw new ArgumentNullException(nameof(value));
    }
}

namespace Google.Hpe.Utils.Timing
{
    /// <summary>
    /// Holds the object's monitor until the returned value is disposed.
    /// </summary>
    public sealed class Lock : IDisposable
    {
        private readonly object _obj;

        private Lock(object obj)
        {
            _obj = obj;
            Monitor.Enter(obj);
        }

        public static Lock On(object obj) => new(obj);

        public void Dispose() => Monitor.Exit(_obj);
    }
}
