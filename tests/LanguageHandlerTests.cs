/*
 * Writes language files of key=value lines and loads them into the static cLanguageHandler2. It
 * checks language choice, item lookup, and the translation of Windows Forms controls, menu items
 * and grid cells whose Tag holds a key. Since the handler's state is shared, each test first calls
 * LoadLanguages on its own folder.
 */
using SupportLibrary.LanguageHandler;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
    // cLanguageHandler2 is static, so its tests stay in this one class and run one after the other.
    public class LanguageHandlerTests
    {
        /// <summary>
        /// Empties the folder first so files from an earlier run do not join the languages; the
        /// files are named language0.lng, language1.lng and so on.
        /// </summary>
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
        public void LanguagesAreLoadedSelectedAndTranslateControlsAndStrips()
        {
            string folder = WriteLanguages("lng_two",
                "language_name=English\r\nhelp_file=help_en.pdf\r\ngreeting=Hello\r\nstart_True=Start\r\nstart_False=Start (locked)\r\nmenu_file=File\r\nmenu_open=Open\r\n",
                "language_name=Deutsch\r\nhelp_file=hilfe.pdf\r\ngreeting=Hallo\r\nstart_True=Beginnen\r\nstart_False=Beginnen (gesperrt)\r\nmenu_file=Datei\r\nmenu_open=Oeffnen\r\n");
            // A file without language_name is not listed, as the language list below holds only
            // two names.
            File.WriteAllText(Path.Combine(folder, "broken.lng"), "greeting=no name\r\n");

            Assert.Equal("Deutsch", cLanguageHandler2.LoadLanguages(folder, "Deutsch"));
            // The order is left open, so the names are sorted before comparing.
            Assert.Equal(new[] { "Deutsch", "English" }, cLanguageHandler2.GetLanguageList().OrderBy(name => name));
            Assert.Equal("help_en.pdf", cLanguageHandler2.GetHelpFile("English"));
            // An unknown language keeps the current one, which is returned.
            Assert.Equal("Deutsch", cLanguageHandler2.SetLanguage("Klingon"));
            Assert.Equal("Hallo", cLanguageHandler2.GetLanguageItem("greeting"));
            // A missing key yields an empty string.
            Assert.Equal("", cLanguageHandler2.GetLanguageItem("missing"));
            Assert.Equal("English", cLanguageHandler2.LoadLanguages(folder, "English"));

            using (Form form = new Form())
            {
                Label label = new Label();
                label.Tag = "greeting";
                Button start = new Button();
                // A key ending in _Enabled is completed with the control's state, so while
                // disabled it looks up start_False.
                start.Tag = "start_Enabled";
                start.Enabled = false;
                Button plain = new Button();
                plain.Text = "as designed";
                MenuStrip menu = new MenuStrip();
                ToolStripMenuItem file = new ToolStripMenuItem();
                file.Tag = "menu_file";
                ToolStripMenuItem open = new ToolStripMenuItem();
                open.Tag = "menu_open";
                file.DropDownItems.Add(open);
                menu.Items.Add(file);
                form.Controls.AddRange(new Control[] { label, start, plain, menu });

                cLanguageHandler2.SetLanguage("Deutsch");
                cLanguageHandler2.ReplaceRecursive(form);

                Assert.Equal("Hallo", label.Text);
                Assert.Equal("Beginnen (gesperrt)", start.Text);
                // A control without a Tag keeps its designed text.
                Assert.Equal("as designed", plain.Text);
                Assert.Equal("Datei", file.Text);
                Assert.Equal("Oeffnen", open.Text);
                // Passing true enables the button and returns the start_True text.
                Assert.Equal("Beginnen", cLanguageHandler2.SetAndGetLanguageItem(start, true));
                Assert.True(start.Enabled);
            }
        }

        [Fact]
        public void WithoutLanguageFilesTheDefaultLanguageIsListed()
        {
            // With no files, the requested English is not found and Default is used.
            Assert.Equal("Default", cLanguageHandler2.LoadLanguages(WriteLanguages("lng_none"), "English"));
            Assert.Equal(new[] { "Default" }, cLanguageHandler2.GetLanguageList());
            // Even then, an unknown language gets help_en.pdf.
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
                grid.Columns.Add("plain", "Plain");
                grid.Rows.Add("x");
                grid.Rows[0].Cells[0].Tag = "cell_item";

                cLanguageHandler2.ReplaceRecursive(form);

                Assert.Equal("Spalte", grid.Columns[0].HeaderText);
                // Only the header text changes; the column Name stays col.
                Assert.Equal("col", grid.Columns[0].Name);
                Assert.Equal("Plain", grid.Columns[1].HeaderText);
                // A tagged cell gets its Value replaced.
                Assert.Equal("Zelle", grid.Rows[0].Cells[0].Value);
            }
        }
    }
}
