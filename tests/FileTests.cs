/*
 * Creates folders and files in the working folder and asks cFile for free folder and file names,
 * normalised names and file lists. Everything it made is deleted in finally blocks. The last test
 * reads a window of a 100-byte file through cPartialFileStream.
 */
using SupportLibrary.File;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class FileTests
    {
        // cFile joins with a backslash; these expectations hold only where `\` is no path separator
        // (Linux), and a relative folder keeps the tests in the working folder.
        [Fact]
        public void ValidFoldernameOfAnExistingFolderCarriesTheSuffix()
        {
            // This is a single folder name containing a backslash, the same path cFile builds from
            // cfile_folder and run; since it exists, a suffix is needed.
            string existing = "cfile_folder\\run";
            Directory.CreateDirectory(existing);
            try
            {
                string valid_folder_name = "";
                Assert.True(cFile.GetValidFoldername(ref valid_folder_name, "cfile_folder", "run", false, false));
                Assert.Equal("cfile_folder\\run(0)", valid_folder_name);
                Assert.True(cFile.GetValidFoldername(ref valid_folder_name, "cfile_folder", "run", false, true));
                // With the last argument true, only the name comes back, without the folder.
                Assert.Equal("run(0)", valid_folder_name);
            }
            finally
            {
                Directory.Delete(existing);
            }
        }

        [Fact]
        public void FreeFileNamesNormalisedNamesAndFileLists()
        {
            Directory.CreateDirectory("cfile_files");
            File.WriteAllText("cfile_files\\log.txt", "");
            File.WriteAllText("cfile_files\\log(1).csv", "");
            try
            {
                string valid_file_name = "";
                // The colon is stripped, giving log, and log.txt is taken, so (1) is the first
                // free number.
                Assert.True(cFile.GetValidFilename(ref valid_file_name, "cfile_files", "lo:g", ".txt", false));
                Assert.Equal("cfile_files\\log(1).txt", valid_file_name);
                string valid_file_name2 = "";
                // A number must be free for both extensions; (1) is taken by log(1).csv, so the
                // result is (2).
                Assert.True(cFile.GetValidFilename(ref valid_file_name, ref valid_file_name2, "cfile_files", "log", ".txt", ".csv", false));
                Assert.Equal("cfile_files\\log(2).csv", valid_file_name2);
                string valid_path = "";
                Assert.True(cFile.GetValidFoldername(ref valid_path, "cfile_files"));
                Assert.Equal("cfile_files(1)", valid_path);

                Assert.Equal("ab.txt", cFile.NormalizeFilename("a/b*?.txt"));
                Assert.Equal("C:\\dir\\sub", cFile.NormalizePathname("C:\\dir\\s<u>b"));
                Assert.Null(cFile.GetFileList("cfile_none", "*"));
                File.WriteAllText(Path.Combine("cfile_files", "a.txt"), "");
                // Only a.txt is inside the folder, because the backslash-named files sit beside it
                // in the working folder.
                Assert.Equal(new[] { "a.txt" }, cFile.GetFileList("cfile_files", "*.txt").Select(Path.GetFileName));
            }
            finally
            {
                Directory.Delete("cfile_files", true);
                // Those files are entries of the working folder, not of the deleted directory, so
                // each needs its own delete.
                File.Delete("cfile_files\\log.txt");
                File.Delete("cfile_files\\log(1).csv");
            }
        }

        [Fact]
        public void PartialFileStreamEndsAtItsWindow()
        {
            File.WriteAllBytes("partial.bin", Enumerable.Range(0, 100).Select(i => (byte)i).ToArray());
            try
            {
                byte[] buffer = new byte[100];
                // -30 ends the window 30 bytes before the end of the file, at 70; the byte values
                // equal their positions.
                using (cPartialFileStream stream = new cPartialFileStream("partial.bin", FileMode.Open, FileAccess.Read, -30, true))
                {
                    stream.Seek(60, SeekOrigin.Begin);
                    // From 60 only 10 bytes remain, the tenth being 69.
                    Assert.Equal(10, stream.Read(buffer, 0, 50));
                    Assert.Equal(69, buffer[9]);
                    Assert.Equal(0, stream.Read(buffer, 0, 50));
                }
                using (cPartialFileStream stream = new cPartialFileStream("partial.bin", FileMode.Open, FileAccess.Read, 500, false))
                {
                    // A window beyond the file length leaves all 100 bytes readable.
                    Assert.Equal(100, stream.Read(buffer, 0, 100));
                }
            }
            finally
            {
                File.Delete("partial.bin");
            }
        }
    }
}
