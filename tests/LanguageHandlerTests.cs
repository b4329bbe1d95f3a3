using SupportLibrary.LanguageHandler;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
    // cLanguageHandler2 is static, so its tests stay in this one class and run one after the other.
    public class LanguageHandlerTests
    {
        static string WriteLanguages(string folder, params string[] files)
        {
            Directory.CreateDirectory(folder);
            foreach (string old_file in Directory.GetFiles(folder))
            {
                File.Delete(old_file);
            }
            for (int i = 0; i < files.Length; i++)
            {
                File.WriteAllText(Path.Combine(folder, "language" + i.ToString() + ".lng"), files[i]);
            }
            return folder;
        }

        [Fact]
        public void WithoutLanguageFilesTheDefaultLanguageIsListed()
        {
            Assert.Equal("Default", cLanguageHandler2.LoadLanguages(WriteLanguages("lng_none"), "English"));
            Assert.Equal(new[] { "Default" }, cLanguageHandler2.GetLanguageList());
            Assert.Equal("help_en.pdf", cLanguageHandler2.GetHelpFile("Klingon"));
        }

        [Fact]
        public void PlainDataGridViewColumnsAndCellsAreTranslated()
        {
            cLanguageHandler2.LoadLanguages(WriteLanguages("lng_grid", "language_name=Deutsch\r\nhelp_file=hilfe.pdf\r\ncol_item=Spalte\r\ncell_item=Zelle\r\n"), "Deutsch");
            using (Form form = new Form())
            {
                DataGridView grid = new DataGridView();
                form.Controls.Add(grid);
                grid.Columns.Add("col", "col");
                grid.Columns[0].Tag = "col_item";
                grid.Rows.Add("x");
                grid.Rows[0].Cells[0].Tag = "cell_item";

                cLanguageHandler2.ReplaceRecursive(form);

                Assert.Equal("Spalte", grid.Columns[0].Name);
                Assert.Equal("Zelle", grid.Rows[0].Cells[0].Value);
            }
        }
    }
}
