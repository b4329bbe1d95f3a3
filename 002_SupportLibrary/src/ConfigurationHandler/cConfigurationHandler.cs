using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;

namespace SupportLibrary.ConfigurationHandler
{
    /// <summary>
    /// This file is used to load and save configuration items from a configuration file. The file format is a standard file first (not INI file), because INI files are non-standard and doesnt allow for line shares.
    /// The file contains one line per configuration item. The rest is just a normal text file. Each of the lines have the syntax: item=value
    /// So the as examples I can show: 
    /// login_username=admin
    /// device345user123=1234
    /// 
    /// The function Load() will load this file first and hopfully find the items and then we can do
    /// GetConfig("login_username")   or
    /// GetConfig("device345user123")
    /// 
    /// If you find the item the value is set and the bool return is true. If the item is missing a "false" is returned as bool and the ref value is left as it was.
    /// 
    /// ModifyAddConfig is just a safe way to add/modify config items. 
    /// ModifyAddConfig("login_username", "pitbull") will either find and existing item or create a new.
    /// 
    /// Finally Store() stores the items in correct order to the original file.
    /// 
    /// The bool return is used to identify if the system found what it was looking for or not. The result and return is a copy and not the source file.
    /// </summary>
    public class cConfigurationHandler
    {
        /// <summary>
        /// Split with a count of 2 below keeps any further "=" characters inside the value, e.g.
        /// "a=b=c" gives name "a" and value "b=c".
        /// </summary>
        private static String[] SPLIT_STRING = new String[] { "=" };

        private class cConfigData
        {
            public String m_name;
            public String m_value;

            public cConfigData(String name, String value)
            {
                this.m_name = name;
                this.m_value = value;
            }

            public override string ToString()
            {
                // Line breaks inside a value are stored as the two-character sequences \r and \n
                // so each item stays on one line; Load turns them back. A run of backslashes in
                // front of an r, n or line break is doubled first, so a path such as C:\new keeps
                // its backslash, and other backslashes are stored as they are.
                String result = Regex.Replace(m_value, @"\\+(?=[rn\r\n])", "$0$0");
                result = result.Replace("\r", "\\r");
                result = result.Replace("\n", "\\n");

                return m_name + cConfigurationHandler.SPLIT_STRING[0] + result;
            }
        }

        private List<cConfigData> m_config_data = new List<cConfigData>();

        public String m_file_name = "";

        public cConfigurationHandler(String file_name)
        {
            this.m_file_name = file_name;
        }

        /// <summary>
        /// Loads the configuration from file where each line is 
        /// item=value  for example:    username = admin
        /// </summary>
        public bool Load()
        {
            bool result = true;
            // Load replaces the whole item list; on a missing file the list ends up empty and
            // false is returned.
            this.Clear();

            // Load the configuration file line by line. Then split each line into configuration items.
            StreamReader sr = null;
            try
            {
                sr = new StreamReader(m_file_name);
            }
            catch
            {
                sr = null;
            }

            if (sr != null)
            {
                // Read the file lines until we hit the end.
                List<String> config_lines = new List<String>();
                while (sr.EndOfStream == false)
                {
                    try
                    {
                        String l = sr.ReadLine();
                        // A read error stops reading; the lines read so far are still parsed, but
                        // false is returned.
                        config_lines.Add(l);
                    }
                    catch
                    {
                        result = false;
                        break;
                    }
                }

                // Now make sense of the file.
                for (int i = 0; i < config_lines.Count; i++)
                {
                    // Lines without "=" give a one-element array and are skipped, so comments and
                    // blank lines are dropped and lost on the next Store.
                    String[] item = config_lines[i].Split(SPLIT_STRING, 2, StringSplitOptions.None);   // 2 means avoid creating array items we dont need.

                    // Split is working correctly. We dont know the length of the output array. When we find "=" then yes, otherwise there no configuration item.
                    if (item != null)
                    {
                        // Trim all array items.
                        for (int j = 0; j < item.Length; j++)
                        {
                            // Names and values are trimmed, so leading or trailing spaces in a
                            // value cannot be stored.
                            item[j] = item[j].Trim();
                        }

                        // We need at least 2 items, [0] is name and [1] is value.
                        if (item.Length == 2 && item[0].Equals("") == false)
                        {
                           // Now resolve \r and \n in the string value. Escapes are decoded
                            // after trimming, so an encoded line break at either end survives.
                            item[1] = Regex.Replace(item[1], @"(\\+)([rn])", ResolveEscape);

                           // Add this item to our list. The list is based on a class cConfigData that has the two vital fields.
                           ModifyAddConfig(item[0], item[1]);
                        }
                    }
                }

                // Finish off the file access.
                sr.Close();

                // A file that opened and was read to its end counts as loaded even if it holds no
                // items.
                return result;
            }
            else
            {
                result = false;
            }

            return result;
        }


        /// <summary>
        /// Stores the current items in the config file.
        /// </summary>
        public bool Store()
        {
            bool result = true;

            FileInfo fi = new FileInfo(this.m_file_name);
            if (!Directory.Exists(fi.DirectoryName))
            {
                try
                {
                    // Create the directory to save in.
                    Directory.CreateDirectory(fi.DirectoryName);
                }
                catch
                {

                }
            }


            // Store the configuration file line by line. Create a new instead of opening existing. This will delete the old file.
            StreamWriter sw = null;
            try
            {
                // StreamWriter overwrites the file; items are written in list order, which is
                // first-appearance order from Load plus later additions.
                sw = new StreamWriter(m_file_name);
            }
            catch
            {
                sw = null;
            }

            if (sw != null)
            {
                try
                {
                    for (int i = 0; i < m_config_data.Count; i++)
                    {
                        sw.Write(m_config_data[i].ToString() + "\r\n");
                    }

                    // Finish off the file access.
                    sw.Flush();
                }
                catch
                { 
                    result = false;
                }

                // A write error gives false, since the file may be only partly written.
                sw.Close();
                return result;
            }
            else
            {
                result = false;
            }

            return result;
        }


        /// <summary>
        /// Clear all configuration items.
        /// </summary>
        public void Clear()
        {
            m_config_data.Clear();

            return;
        }


        /// <summary>
        /// Modify configuration.
        /// Add config or modify an existing config item.
        /// </summary>
        public void ModifyAddConfig(String name, String value)
        {
            // Trim everything.
            name = name.Trim();
            // A null name or value throws here.
            value = value.Trim();

            // Try to find the item.
            int index = -1;
            for (int i = 0; i < this.m_config_data.Count; i++)
            {
                // Matching is case sensitive and the first match wins; duplicate names from a file
                // are merged into one item by Load.
                if (m_config_data[i].m_name.Equals(name))
                {
                    index = i;
                    break;
                }
            }

            // Check if we found it. If not then ADD it.
            if (index == -1)
            {
                this.m_config_data.Add(new cConfigData(name, value));
            }
            else
            {
                this.m_config_data[index].m_value = value;
            }
        }

        
        /// <summary>
        /// Get the configuration.
        /// </summary>
        public bool GetConfig(String name, ref string value)
        {
            // Trim everything.
            name = name.Trim();

            // Try to find the item.
            int index = -1;
            for (int i = 0; i < this.m_config_data.Count; i++)
            {
                if (m_config_data[i].m_name.Equals(name))
                {
                    index = i;
                    break;
                }
            }

            // Check result.
            if (index == -1)
            {
                // On a miss the ref value keeps whatever the caller passed in.
                return false;
            }

            // Set the value if we know there is one.
            value = this.m_config_data[index].m_value;
            return true;
        }

        // For strings we can actually restrict the length that is output since it can be a unrestricted total length.
        public bool GetConfig(String name, ref string value, int max_string_length)
        {
            bool result = GetConfig(name, ref value);

            // Resolve the length of the string.
            if (max_string_length >= 0)
            {
                // Applied even when the item was not found, so it trims the caller's own default;
                // a negative length means no limit.
                if (value.Length > max_string_length)
                {
                    value = value.Substring(0, max_string_length);
                }
            }

            return result;
        }

        // The other "simple" function types can work.
        public bool GetConfig(String name, ref int value)
        {
            return GetConfig(name, ref value, null, null);
        }

        public bool GetConfig(String name, ref int value, int? min, int? max)
        {
            // An out-of-range number is put back to the caller's value before false is returned.
            int default_value = value;
            String temp = "";
            if (GetConfig(name, ref temp))
            {
                try
                {
                    value = System.Convert.ToInt32(temp);

                    if (min != null && max != null)
                    {
                        if (value >= min && value <= max)
                        {
                            return true;
                        }
                    }
                    else if (min != null && max == null)
                    {
                        if (value >= min)
                        {
                            return true;
                        }
                    }
                    else if (min == null && max != null)
                    {
                        if (value <= max)
                        {
                            return true;
                        }
                    }
                    else
                    {
                        return true;
                    }
                }
                catch
                {
                }
            }

            value = default_value;
            return false;
        }

        public bool GetConfig(String name, ref bool value)
        {
            String temp = "";
            if (GetConfig(name, ref temp))
            {
                try
                {
                    // Convert.ToBoolean accepts only "True" or "False" in any case; anything else
                    // leaves value unchanged.
                    value = System.Convert.ToBoolean(temp);
                    return true;
                }
                catch
                {

                }
            }

            return false;
        }

        /// <summary>
        /// Of a run of backslashes before r or n, each pair stands for one backslash, and an odd
        /// one left over makes the line break.
        /// </summary>
        private static String ResolveEscape(Match match)
        {
            String backslashes = match.Groups[1].Value;
            String result = backslashes.Substring(0, backslashes.Length / 2);
            if (backslashes.Length % 2 == 0)
            {
                return result + match.Groups[2].Value;
            }
            return result + ((match.Groups[2].Value == "r") ? "\r" : "\n");
        }
    }
}
