using System.IO;

namespace Dorneno.DornenoDoc
{
    /// <summary>
    /// The file system (<see cref="DornenoGlobal.FileSystem"/>), replaceable in tests.
    /// </summary>
    public interface IFileSystem
    {
        /// <summary>
        /// Operations on files.
        /// </summary>
        IFile File { get; }
    }

    /// <summary>
    /// Operations on files.
    /// </summary>
    public interface IFile
    {
        /// <summary>
        /// Opens a UTF-8 text file for reading.
        /// </summary>
        StreamReader OpenText(string sPath);
    }

    /// <summary>
    /// The file system of the machine.
    /// </summary>
    internal class DornenoFileSystem : IFileSystem, IFile
    {
        /// <inheritdoc/>
        public IFile File
        {
            get { return this; }
        }

        /// <inheritdoc/>
        public StreamReader OpenText(string sPath)
        {
            return System.IO.File.OpenText(sPath);
        }
    }
}
