using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using SupportLibrary.ConfigurationHandler;

namespace SupportLibrary.LanguageHandler
{
    /// <summary>
    /// This is the second version of the cLanguageHandler. All languages are kept in language files of the same format, one file per language, 
    /// and it is completely independent from the cLanguageHandler.
    /// 
    /// The 2nd language handler will replace text in the GUI of the software like this:
    /// ReplaceRecursive(control) This replaces any text in the system control (textbox, button, menu etc) with the correct text from the language file.
    /// 
    /// Please note that this function must only be invoked once per control. For setting things like enable setting or accessibility description text then 
    /// the extended functions must be invoked (read more about them below).
    /// 
    /// For getting text the GetLanguageItem("item name") can be used if we know what we are doing. If we are replacing this text into a control then ReplaceRecursive as above is better. The item name
    /// is used for validation purposes throughout the software so that no one mispells any text identification. It can be used to dynamically get text without setting the text of a control.
    /// 
    /// The Tag of each control can be used to do special controls and functions. Typically the Tag content is just a text item and ReplaceRecursive will replace the control text with the correct language file text. For controls that are Enabled and Disabled there is an extended tag that can be used to update the Enabled state of the control when loading new languages. There is the extended AccessibilityDescription tag. This can be used to enter accessible text when a control is enabled or disabled. The file defines what "enabled" and "disabled" text items are used. There is also a possibility to generically input accessibility text. Sometimes you want to do a standard description of a type of control, like a textbox with only numeric values. This can be described by a general text like "Type in a numeric value between %s." where %s means a standard generic text to be replaced and you define this standard text in the language file.
    /// The tag is defined with the text "_Enabled" added at the end of the tag string. Enabled and disabled texts are then searched for in the language file. The Enabled state can be set together with getting the text by SetAndGetLanguageItem.
    /// Example: Tag = EnableItemText_Enabled  Access = EnableItemEnabledA   
    /// In Languag file we have one or more language configurations. For example:
    /// EnableItemText = Enable      and       EnableItemEnabledA = Entered text will be used.
    /// </summary>
    public static class cLanguageHandler2
    {
        /// <summary>
        /// Shown by GetLanguageList only while no language file has loaded, and kept as the
        /// selection when LoadLanguages finds none.
        /// </summary>
        public const String DEFAULT_LANGUAGE = "Default";
        public const String DEFAULT_LANGUAGE_HELP_FILE = "help_en.pdf";
        public const string DEFAULT_LANGUAGE_FILE = "default.lng";
        public const string LANGUAGE_FILE_EXTENSION = ".lng";

        // The default language. This just supplies a language file name and a help file name. Language files must have the 
        // language name and the help file name in them.
        public static cLanguage m_default_language = new cLanguage() { m_language_name = DEFAULT_LANGUAGE, m_help_file = DEFAULT_LANGUAGE_HELP_FILE };
        /// <summary>
        /// Filled only by LoadLanguages, which clears it first; holds just files that had a
        /// language name and a help file item.
        /// </summary>
        private static List<cLanguage> m_language_list = new List<cLanguage>();
        /// <summary>
        /// Selected name is matched by plain string equality against m_language_name; a name not in
        /// the list makes item lookup fall through to m_default_language.
        /// </summary>
        private static String m_selected_language_name = DEFAULT_LANGUAGE;

        // Get the loaded names of the language list.
        public static List<String> GetLanguageList()
        {
            // Never empty: with no loaded files it holds the single default entry, so a selection
            // list always has something to show.
            List<String> result = new List<string>();

            if (m_language_list.Count > 0)
            {
                foreach (cLanguage l in m_language_list)
                {
                    result.Add(l.m_language_name);
                }
            }
            else
            {
                result.Add(m_default_language.m_language_name);
            }

            return result;
        }

        // Get the name of the currently selected language. This should be used in User Config etc.
        public static String GetCurrentLanguage()
        {
            return m_selected_language_name;
        }

        // Gets the help file corresponding name to a language. If language unknown then return the default file.
        public static String GetHelpFile(String language_name)
        {
            // First match wins, so when two files declare the same language_name the earlier
            // file's help file is returned.
            for (int i = 0; i < m_language_list.Count; i++)
            {
                if (m_language_list[i].m_language_name == language_name)
                {
                    return m_language_list[i].m_help_file;
                }
            }

            return m_default_language.m_help_file;
        }

        // Load the language files first. It takes a directory and any files that fits the LANGUAGE_FILE_EXTENSION. The String that is returned is the language name that is loaded.
        public static String LoadLanguages(String directory, String last_language)
        {
            // DirectoryInfo.GetFiles throws when the directory does not exist; nothing here
            // catches it, and the list is not cleared in that case.
            DirectoryInfo di = new DirectoryInfo(directory);
            // The pattern "*.lng" also matches the default language file name if it sits in the
            // same folder, so it is loaded like any other language.
            FileInfo[] file_list = di.GetFiles("*" + LANGUAGE_FILE_EXTENSION);

            // Reset list.
            m_language_list.Clear();

            if (file_list != null)
            {
                foreach (FileInfo fi in file_list)
                {
                    // Files that fail to load or lack language_name or help_file come back null
                    // and are skipped silently.
                    cLanguage lang = cLanguage.LoadLanguageFromFile(fi.FullName);
                    if (lang != null)
                    {
                        m_language_list.Add(lang);
                    }
                }
            }

            // Search after the language we last saved to config file.
            if (m_language_list.Count > 0)
            {
                // Prefer the language saved last time; if it is gone, the first loaded file (in
                // GetFiles order) becomes the selection.
                foreach (cLanguage lang in m_language_list)
                {
                    if (lang.m_language_name == last_language)
                    {
                        return SetLanguage(lang.m_language_name);
                    }
                }

                // else take the first that we find.
                return SetLanguage(m_language_list[0].m_language_name);
            }
            // If no language file is loaded then we have to return the default language as we have no other choice.
            m_selected_language_name = DEFAULT_LANGUAGE;
            // The selection is reset here so GetLanguageItem does not keep looking for a language
            // that is no longer loaded.
            return DEFAULT_LANGUAGE;
        }

        // Set a different language.
        public static String SetLanguage(String language_name)
        {
            // Check if the language is known.
            for (int i = 0; i < m_language_list.Count; i++)
            {
                // An unknown name leaves the previous selection unchanged, and the caller learns
                // this only from the returned name.
                if (m_language_list[i].m_language_name == language_name)
                {
                    m_selected_language_name = language_name;
                }
            }

            return m_selected_language_name;
        }

        // Replace all GUI text items with their corresponding item names from the language file.
        // The item names are defined by the Tag of the control. If there is no item name then the control text is kept.
        public static void ReplaceRecursive(System.Windows.Forms.Control c)
        {
            // Each control's Text is overwritten once with the looked-up text, so running this
            // twice on a control whose Tag lookup fails can keep the first result rather than the
            // designer text.
            if (c != null)
            {
                // Replace the item itself.
                c.Text = cLanguageHandler2.GetLanguageItem(c);

                // Handle all the controls sub controls if they exist.
                foreach (System.Windows.Forms.Control subc in c.Controls)
                {
                    // Children are handled before the strip and grid items so nested containers
                    // are covered depth first.
                    cLanguageHandler2.ReplaceRecursive(subc);
                }

                // Handle MenuStrip
                if (c.GetType() == typeof(MenuStrip))
                {
                    // An exact type match is used here, so a class derived from MenuStrip gets
                    // only its Controls walked, not its Items.
                    MenuStrip ms = (MenuStrip)c;
                    foreach (ToolStripItem ts in ms.Items)
                    {
                        cLanguageHandler2.ReplaceRecursive(ts);
                    }
                }

                // Handle StatusStrip
                if (c.GetType() == typeof(StatusStrip))
                {
                    StatusStrip ss = (StatusStrip)c;
                    foreach (ToolStripItem ts in ss.Items)
                    {
                        cLanguageHandler2.ReplaceRecursive(ts);
                    }
                }

                // Handle ToolStrip
                if (c.GetType() == typeof(ToolStrip))
                {
                    ToolStrip ts = (ToolStrip)c;
                    foreach (ToolStripItem ti in ts.Items)
                    {
                        cLanguageHandler2.ReplaceRecursive(ti);
                    }
                }

                // Handle DataGridView
                if (c is DataGridView)
                {
                    DataGridView dgv = (DataGridView)c;

                    // Replace all columns.
                    foreach (DataGridViewColumn col in dgv.Columns)
                    {
                        cLanguageHandler2.ReplaceRecursive(col);
                    }

                    // Replace header cells and all cells in all rows.
                    foreach (DataGridViewRow row in dgv.Rows)
                    {
                        // Row header cells are replaced before the data cells of the same row.
                        cLanguageHandler2.ReplaceRecursive(row.HeaderCell);

                        foreach (DataGridViewCell dgvc in row.Cells)
                        {
                            cLanguageHandler2.ReplaceRecursive(dgvc);
                        }
                    }
                }
            }
        }

        // Replace ToolStripItems
        public static void ReplaceRecursive(ToolStripItem ts)
        {
            if (ts != null)
            {
                // Text is set for every item, separators included; without a usable Tag the
                // current Text is written back.
                ts.Text = cLanguageHandler2.GetLanguageItem(ts);

                // Handle menu items.
                if (ts.GetType() == typeof(ToolStripMenuItem))
                {
                    // Menu items are matched by exact type so a class derived from
                    // ToolStripMenuItem falls through to the general drop down branch below, never
                    // both.
                    ToolStripMenuItem tsm = (ToolStripMenuItem)ts;

                    foreach (ToolStripItem ct in tsm.DropDownItems)
                    {
                        cLanguageHandler2.ReplaceRecursive(ct);
                    }
                }

                // Handle drop down menu items.
                if (ts is ToolStripDropDownItem && ts.GetType() != typeof(ToolStripMenuItem))
                {
                    ToolStripDropDownItem tsm = (ToolStripDropDownItem)ts;

                    foreach (ToolStripItem ct in tsm.DropDownItems)
                    {
                        cLanguageHandler2.ReplaceRecursive(ct);
                    }
                }
            }
        }

        // Replace DataGridViewColumn
        public static void ReplaceRecursive(DataGridViewColumn dgvc)
        {
            if (dgvc != null)
            {
                // The visible HeaderText is translated; the Name stays, so code can still find
                // the column by it.
                dgvc.HeaderText = cLanguageHandler2.GetLanguageItem(dgvc);
            }
        }

        // Replace DataGridViewCell
        public static void ReplaceRecursive(DataGridViewCell cell)
        {
            if (cell != null)
            {
                // Cell-objects do have both Name and Value so we need to set the Value as text.
                cell.Value = cLanguageHandler2.GetLanguageItem(cell);
            }
        }

        // Gets the text corresponding to the controls name or tag.
        public static String GetLanguageItem(String item_name)
        {
            // A "_ProductVersion" suffix is stripped and the application's ProductVersion is
            // appended to the looked-up text, e.g. "About_ProductVersion" gives the "About" text
            // followed by the version.
            if (item_name.EndsWith("_ProductVersion"))
            {
                // Replace removes every occurrence of the suffix, not only the one at the end of
                // the name.
                item_name = item_name.Replace("_ProductVersion", "");
                return cLanguageHandler2.GetLanguageItem(item_name) + System.Windows.Forms.Application.ProductVersion;
            }

            // There are 2 languages so first try to search in the selected language.
            for (int i = 0; i < m_language_list.Count; i++)
            {
                // Only the selected language is searched; an item missing from it falls back to
                // the default language, never to another loaded language.
                if (m_language_list[i].m_language_name == m_selected_language_name)
                {
                    String result = "";
                    if (m_language_list[i].m_config_handler.GetConfig(item_name, ref result))
                    {
                        return result;
                    }
                }
            }

            String res = "";

            // Then search in default language
            if (m_default_language.m_config_handler != null && m_default_language.m_config_handler.GetConfig(item_name, ref res))
            {
                return res;
            }

            // Last we return the empty string if we cant still find the language file item.
            return "";
        }

        // Gets the text corresponding to the controls name or tag.
        public static String GetLanguageItem(System.Windows.Forms.Control c)
        {
            if (c != null)
            {
                if (c.Tag != null)
                {
                    try
                    {
                        // A Tag that is not a string throws here and the catch keeps the control's
                        // current Text.
                        String item_name = (String)c.Tag;

                        if (item_name.EndsWith("_Enabled"))
                        {
                            // The suffix becomes "_True" or "_False" from the Enabled state, e.g.
                            // "Start_Enabled" looks up "Start_True" for an enabled control.
                            item_name = item_name.Replace("_Enabled", "_" + c.Enabled.ToString());
                            return cLanguageHandler2.GetLanguageItem(item_name);
                        }
                        else if (item_name.EndsWith("_AccessDesc"))
                        {
                            // The AccessibleDescription is appended to the base name as a key
                            // selector, e.g. "Hint_AccessDesc" with description "Num" looks up
                            // "Hint_Num".
                            item_name = item_name.Replace("_AccessDesc", "_" + c.AccessibleDescription);
                            return cLanguageHandler2.GetLanguageItem(item_name);
                        }
                        else if (item_name.EndsWith("_StringReplace"))
                        {
                            item_name = item_name.Replace("_StringReplace", "");
                            String add_string = cLanguageHandler2.GetLanguageItem(item_name);
                            // Here AccessibleDescription is the template and each "%s" in it is
                            // replaced by the looked-up text; a null description throws and the
                            // current Text is kept.
                            return c.AccessibleDescription.Replace("%s", add_string);
                        }
                        else if (item_name != "")
                        {
                            // An empty Tag string falls through to keeping the current Text.
                            return cLanguageHandler2.GetLanguageItem(item_name);
                        }
                    }
                    catch
                    {
                    }
                }

                // Reached also when the looked-up text is missing is not the case: a missing item
                // returns an empty string above, so only an empty, non-string or failing Tag keeps
                // the Text.
                return c.Text;
            }

            return "";
        }

        // Gets the text corresponding to the controls name or tag.
        public static String GetLanguageItem(ToolStripItem ts)
        {
            if (ts != null)
            {
                if (ts.Tag != null)
                {
                    try
                    {
                        // Same suffix rules as for controls, with "_ProductVersion" checked after
                        // "_Enabled" and "_AccessDesc", so "X_Enabled" never gets a version
                        // appended.
                        String item_name = (String)ts.Tag;

                        if (item_name.EndsWith("_Enabled"))
                        {
                            item_name = item_name.Replace("_Enabled", "_" + ts.Enabled.ToString());
                            return cLanguageHandler2.GetLanguageItem(item_name);
                        }
                        else if (item_name.EndsWith("_AccessDesc"))
                        {
                            item_name = item_name.Replace("_AccessDesc", "_" + ts.AccessibleDescription);
                            return cLanguageHandler2.GetLanguageItem(item_name);
                        }
                        else if (item_name.EndsWith("_ProductVersion"))
                        {
                            item_name = item_name.Replace("_ProductVersion", "");
                            return cLanguageHandler2.GetLanguageItem(item_name) + System.Windows.Forms.Application.ProductVersion;
                        }
                        else if (item_name.EndsWith("_StringReplace"))
                        {
                            item_name = item_name.Replace("_StringReplace", "");
                            String add_string = cLanguageHandler2.GetLanguageItem(item_name);
                            return ts.AccessibleDescription.Replace("%s", add_string);
                        }
                        else if (item_name != "")
                        {
                            return cLanguageHandler2.GetLanguageItem(item_name);
                        }
                    }
                    catch
                    {
                    }
                }

                return ts.Text;
            }

            return "";
        }

        // Getting a DataGridViewColumn text is different since it has two different options. One is Name and the other is HeaderText. So it must be handles separately.
        public static String GetLanguageItem(DataGridViewColumn dgvc)
        {
            if (dgvc != null)
            {
                if (dgvc.Tag != null)
                {
                    try
                    {
                        // Columns have no Enabled or AccessibleDescription handling;
                        // "_StringReplace" uses the ToolTipText as the template instead.
                        String item_name = (String)dgvc.Tag;

                        if (item_name.EndsWith("_ProductVersion"))
                        {
                            item_name = item_name.Replace("_ProductVersion", "");
                            return cLanguageHandler2.GetLanguageItem(item_name) + System.Windows.Forms.Application.ProductVersion;
                        }
                        else if (item_name.EndsWith("_StringReplace"))
                        {
                            item_name = item_name.Replace("_StringReplace", "");
                            String add_string = cLanguageHandler2.GetLanguageItem(item_name);
                            return dgvc.ToolTipText.Replace("%s", add_string);
                        }
                        else if (item_name != "")
                        {
                            return cLanguageHandler2.GetLanguageItem(item_name);
                        }
                    }
                    catch
                    {
                    }
                }

                // Without a usable Tag the HeaderText is returned, which ReplaceRecursive then
                // writes back unchanged.
                return dgvc.HeaderText;
            }

            return "";
        }

        // Getting a DataGridViewCell text is different since the Tag can be a text item or an object array. So it must be handles separately.
        public static String GetLanguageItem(DataGridViewCell dgvc)
        {
            if (dgvc != null)
            {
                if (dgvc.Tag != null)
                {
                    String item_name = "";
                    // We can have either a plain text item or an object item.
                    if (dgvc.Tag.GetType() == typeof(Object[]))
                    {
                        // We cant directly cast it so we do like this.
                        if (((object[])dgvc.Tag)[0] != null)
                        {
                            try
                            {
                                item_name = (String)((Object[])dgvc.Tag)[0];
                            }
                            catch
                            {

                            }
                        }
                    }
                    else
                    {
                        try
                        {
                            item_name = (String)dgvc.Tag;
                        }
                        catch
                        {
                        }
                    }

                    try
                    {
                        // An empty item_name matches no branch, so the cell keeps its Value text.
                        if (item_name.EndsWith("_ProductVersion"))
                        {
                            item_name = item_name.Replace("_ProductVersion", "");
                            return cLanguageHandler2.GetLanguageItem(item_name) + System.Windows.Forms.Application.ProductVersion;
                        }
                        else if (item_name.EndsWith("_StringReplace"))
                        {
                            item_name = item_name.Replace("_StringReplace", "");
                            String add_string = cLanguageHandler2.GetLanguageItem(item_name);
                            return dgvc.ToolTipText.Replace("%s", add_string);
                        }
                        else if (item_name != "")
                        {
                            return cLanguageHandler2.GetLanguageItem(item_name);
                        }
                    }
                    catch
                    {
                    }
                }

                if (dgvc.Value != null)
                {
                    // A null Value gives an empty string, which ReplaceRecursive then stores as
                    // the cell Value.
                    return dgvc.Value.ToString();
                }
            }

            return "";
        }

        // Set the Enable or AccessibilityDescription state depending on tag and then return the language item.
        public static String SetAndGetLanguageItem(System.Windows.Forms.Control c, Object value)
        {
            if (c != null)
            {
                if (c.Tag != null)
                {
                    try
                    {
                        String item_name = (String)c.Tag;

                        // The state is set before GetLanguageItem runs so the returned text
                        // matches the new Enabled or AccessibleDescription value; a value of the
                        // wrong type throws and leaves the state unchanged.
                        if (item_name.EndsWith("_Enabled"))
                        {
                            c.Enabled = (bool)value;
                        }
                        else if (item_name.EndsWith("_AccessDesc"))
                        {
                            c.AccessibleDescription = (String)value;
                        }
                    }
                    catch
                    {
                    }
                }
            }

            // The text is returned but not assigned; the caller sets Text if wanted.
            return cLanguageHandler2.GetLanguageItem(c);
        }

        // Set the Enable or AccessibilityDescription state depending on tag and then return the language item.
        public static String SetAndGetLanguageItem(ToolStripItem ts, Object value)
        {
            if (ts != null)
            {
                if (ts.Tag != null)
                {
                    try
                    {
                        String item_name = (String)ts.Tag;

                        if (item_name.EndsWith("_Enabled"))
                        {
                            ts.Enabled = (bool)value;
                        }
                        else if (item_name.EndsWith("_AccessDesc"))
                        {
                            ts.AccessibleDescription = (String)value;
                        }
                    }
                    catch
                    {
                    }
                }
            }

            return cLanguageHandler2.GetLanguageItem(ts);
        }

        public class cLanguage
        {
            public const String LANGUAGE_NAME_ITEM = "language_name";
            public const String HELP_FILE_ITEM = "help_file";

            public String m_language_name;
            public String m_help_file;
            public cConfigurationHandler m_config_handler;

            internal cLanguage()
            {
            }

            public static cLanguage LoadLanguageFromFile(String file)
            {
                cLanguage l = new cLanguage();
                cConfigurationHandler cfg = new cConfigurationHandler(file);
                // The single & evaluates all three calls even when Load fails, so the ref fields
                // may still be set on a rejected file; the result is null unless all three
                // succeed.
                if (cfg.Load() & cfg.GetConfig(cLanguage.LANGUAGE_NAME_ITEM, ref l.m_language_name) & cfg.GetConfig(cLanguage.HELP_FILE_ITEM, ref l.m_help_file))
                {
                    l.m_config_handler = cfg;
                    return l;
                }

                return null;
            }
        }
    }
}
