/*
 * Creates missing folders before a write and opens files in one of three write positions, or for
 * reading only when the file exists. EnsureFileToWrite calls EnsureFileDirectoryPath, which calls
 * EnsureDirectoryPath, so a missing parent folder never stops the open.
 */
using System.IO;

namespace LormeDex
{
    public static class FileHelper
    {
        public enum WriteFileMode
        {
            NewFile,
            Append,
            Overwrite
        }

        public static void EnsureDirectoryPath(string path)
        {
            if (!Directory.Exists(path))Directory.CreateDirectory(path);
        }

        public static void EnsureFileDirectoryPath(string pathName)
        {
            var dir = Path.GetDirectoryName(pathName);
            // A bare name such as "a.txt" has an empty directory part, meaning the current folder,
            // so there is nothing to create.
            if (string.IsNullOrEmpty(dir))return;
            EnsureDirectoryPath(dir);
        }

        public static FileStream EnsureFileToWrite(string pathName, WriteFileMode writeMode = WriteFileMode.NewFile)
        {
            EnsureFileDirectoryPath(pathName);
            // OpenWrite creates an absent file and starts at position 0 without truncating an
            // existing one.
            var stream = File.OpenWrite(pathName);
            if (writeMode == WriteFileMode.NewFile)
            {
                // Truncating leaves an empty file even when a longer one was there before.
                stream.SetLength(0);
            }
            else if (writeMode == WriteFileMode.Append)
            {
                stream.Seek(0, SeekOrigin.End);
            }
            else
            {
                // The old length is kept, so writing 3 bytes over a 10-byte file leaves its last 7
                // bytes in place.
                stream.Seek(0, SeekOrigin.Begin);
            }
            return stream;
        }

        /// <summary>
        /// Returns null instead of throwing when the file is absent; the caller must check for null
        /// and dispose the stream.
        /// </summary>
        public static FileStream TryOpenFile(string pathName)
        {
            FileStream fs = null;
            if (File.Exists(pathName)){
                fs = File.OpenRead(pathName);
            }
            return fs;
        }
    }
}
