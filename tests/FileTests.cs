using SupportLibrary.File;
using System.IO;
using Xunit;

namespace Tests
{
    public class FileTests
    {
        // cFile joins with a backslash; a relative folder keeps the test in the working folder on
        // any system.
        [Fact]
        public void ValidFoldernameOfAnExistingFolderCarriesTheSuffix()
        {
            string existing = "cfile_folder\\run";
            Directory.CreateDirectory(existing);
            try
            {
                string valid_folder_name = "";
                Assert.True(cFile.GetValidFoldername(ref valid_folder_name, "cfile_folder", "run", false, false));
                Assert.Equal("cfile_folder\\run(0)", valid_folder_name);
                Assert.True(cFile.GetValidFoldername(ref valid_folder_name, "cfile_folder", "run", false, true));
                Assert.Equal("run(0)", valid_folder_name);
            }
            finally
            {
                Directory.Delete(existing);
            }
        }
    }
}
