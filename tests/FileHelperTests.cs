/*
 * Checks FileHelper's folder creation, its three write modes, and its null-returning open, all
 * inside a temporary root.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace LormeDex.Tests
{
    public class FileHelperTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own GUID-named root and
        /// no earlier run can get in the way.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "lormedex-" + Guid.NewGuid().ToString("N"));

        [Fact]
        public void EnsuresFolders()
        {
            var dir = Path.Combine(root, "a", "b");
            FileHelper.EnsureDirectoryPath(dir);
            Assert.True(Directory.Exists(dir));

            // Only the parent folder of a file path is made; the file itself is not created.
            FileHelper.EnsureFileDirectoryPath(Path.Combine(root, "c", "f.txt"));
            Assert.True(Directory.Exists(Path.Combine(root, "c")));
            Assert.False(File.Exists(Path.Combine(root, "c", "f.txt")));

            // A bare file name has no folder part, so the number of entries in the current
            // directory must stay the same.
            var cwdEntries = Directory.GetFileSystemEntries(".").Length;
            FileHelper.EnsureFileDirectoryPath("bare.txt");
            Assert.Equal(cwdEntries, Directory.GetFileSystemEntries(".").Length);
        }

        static void Write(string path, FileHelper.WriteFileMode mode, string text)
        {
            using (var stream = FileHelper.EnsureFileToWrite(path, mode))
            {
                var bytes = Encoding.ASCII.GetBytes(text);
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        [Fact]
        public void WritesInEachModeAndReadsBack()
        {
            // The "sub" folder does not exist yet, so EnsureFileToWrite must create it.
            var path = Path.Combine(root, "sub", "f.txt");
            Write(path, FileHelper.WriteFileMode.NewFile, "abcdef");
            // Overwrite writes from the start without cutting the file short: "XY" over "abcdef"
            // gives "XYcdef".
            Write(path, FileHelper.WriteFileMode.Overwrite, "XY");
            Assert.Equal("XYcdef", File.ReadAllText(path));
            Write(path, FileHelper.WriteFileMode.Append, "gh");
            Assert.Equal("XYcdefgh", File.ReadAllText(path));
            // NewFile replaces all earlier content, so only "z" is left.
            Write(path, FileHelper.WriteFileMode.NewFile, "z");

            using (var stream = FileHelper.TryOpenFile(path))
            using (var reader = new StreamReader(stream))
            {
                Assert.Equal("z", reader.ReadToEnd());
            }
            // A missing file gives null rather than an exception.
            Assert.Null(FileHelper.TryOpenFile(Path.Combine(root, "absent.txt")));
        }
    }
}
