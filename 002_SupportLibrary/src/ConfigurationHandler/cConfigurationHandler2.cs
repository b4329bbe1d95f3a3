using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Drawing;

namespace SupportLibrary.ConfigurationHandler
{
    using File = System.IO.File;
    /**
     * Configuration handler that reads and writes name=value lines in a configuration file, either directly to the file or through a cache.
     * The lookup of items works the same way as in cConfigurationHandler.
     **/
    public class cConfigurationHandler2
    {
        // Internal class to hold config data.
        private class cConfigData
        {
            private const string SPLIT = "=";
            public string m_name;
            public string m_value;
            /// <summary>
            /// m_line keeps the raw file text so lines without "=" can be told apart; only valid
            /// items are written back.
            /// </summary>
            public string m_line;
            public bool m_valid;

            public cConfigData()
            {
                this.m_name = "";
                this.m_value = "";
                this.m_line = "";
                this.m_valid = false;
            }

            // Create config item from a line read from the config file. The data is parsed within.
            public cConfigData(string line)
            {
                this.m_name = "";
                this.m_value = "";
                this.m_line = "";
                this.m_valid = false;

                this.SetLine(line);
            }

            // Create config item with all items filled. No parsing. Line is calculated internally.
            public cConfigData(string name, string value)
            {
                // Spaces are removed from the name as when a line is parsed.
                this.m_name = name.Replace(" ", "");
                this.m_value = value;
                this.m_valid = true;
                this.m_line = this.GetLine();
            }

            // Gets config data from an item. Supports only one variable and name, value pairs need a new instance. Fails if more than one is inside item.
            public static cConfigData GetConfigData<T>(T item) where T : class
            {
                // Reads public properties of the declared type T, not the runtime type, and uses
                // the property's name as the item name with the whole item's ToString as value.
                System.Reflection.PropertyInfo[] o_props = typeof(T).GetProperties();

                if (o_props.Length == 1)
                {
                    return new cConfigData(o_props[0].Name, item.ToString());
                }
                else
                {
                    return new cConfigData();
                }
            }

            // String representation of config item.
            public string GetLine()
            {
                if (this.m_valid)
                {
                    // Rebuilt from name and value, so spacing and name characters removed while
                    // parsing do not come back on write.
                    return this.m_name + cConfigurationHandler2.cConfigData.SPLIT + this.m_value;
                }
                else
                {
                    return this.m_line;
                }
            }

            public void SetLine(string line)
            {
                if (line != null)
                {
                    // The first "=" splits the line; later "=" characters stay in the value, e.g.
                    // "a=b=c" gives name "a" and value "b=c".
                    int pos = line.IndexOf(cConfigData.SPLIT);
                    if (pos >= 0)
                    {
                        // All spaces are removed from the name, so "my key=1" is stored and
                        // searched as "mykey"; the value is kept untrimmed.
                        this.m_name = line.Substring(0, pos).Replace(" ", "");
                        this.m_value = line.Substring(pos + cConfigData.SPLIT.Length, line.Length - (pos + cConfigData.SPLIT.Length));
                        this.m_line = line;
                        this.m_valid = true;
                    }
                    else
                    {
                        this.m_name = "";
                        this.m_value = "";
                        this.m_line = line;
                        this.m_valid = false;
                    }
                }
                else
                {
                    this.m_name = "";
                    this.m_value = "";
                    this.m_line = "";
                    this.m_valid = false;
                }
            }
        }

        // Internal state objects.
        private bool m_cached_mode;
        private List<cConfigData> m_cached_config;
        private string m_filename;

        // We have to select a mode to use this class. Cached mode means that all operations are done on a cached list and not directly to file. The cache is not stored unless 
        // the user explicetly orders the cache stored. If the software for example crashes then we can still get back the settings from before they were cached. The drawback is that
        // we have to be sure that the cache is stored before we close the software.
        // If the file can't be found then the configuration starts empty and the read operations will fail.
        // If it is there but can't be read, there is no cache: writes fail until Clear starts an empty one.
        public cConfigurationHandler2(string filename, bool cached_mode)
        {
            // In uncached mode every read and write opens the file again, so changes made to the
            // file by others are seen.
            this.m_filename = filename;
            this.m_cached_mode = cached_mode;

            // If we are in cached mode then initialize the cache here.
            if(this.m_cached_mode)
            {
                // The cache is filled only here; later changes to the file on disk are not picked
                // up until a new instance is made.
                this.m_cached_config = this.ReadConfigData();
            }
        }

        // Erase all the content in the configuration file in use.
        public bool Clear()
        {
            List<cConfigData> config = null;

            // In cached mode the cleared cache is also written at once, so Clear always reaches
            // the file in both modes.
            if (this.m_cached_mode)
            {
                this.m_cached_config = new List<cConfigData>();
                config = this.m_cached_config;
            }
            else
            {
                config = new List<cConfigData>();
            }

            return this.WriteConfigData(config);
        }

        // Write a variable marking the variable name and the item to write. It should be ready to saved in the system.
        public bool WriteVariable(string name, Object item)
        {
            List<cConfigData> config = null;
            if (this.m_cached_mode)
            {
                config = this.m_cached_config;
            }
            else
            {
                config = this.ReadConfigData();
            }

            // Without the file's items (it could not be read) nothing is written, so they are not
            // lost.
            if (item != null && config != null)
            {
                // Values are stored with ToString, so a type whose ToString is not readable back
                // by the read functions cannot be restored.
                cConfigData cd = new cConfigData(name, item.ToString());

                int index = this.SearchLine(cd.m_name, config);

                // It exists so modify it.
                if (index >= 0 && index < config.Count)
                {
                    // Only the first matching item is replaced; later duplicates stay and are
                    // still written.
                    config[index] = cd;
                }
                else
                {
                    config.Add(cd);
                }

                // In cached mode nothing reaches the file until WriteCache or Clear is called.
                if (!m_cached_mode)
                {
                    // Save the configuration file to disk.
                    return this.WriteConfigData(config);
                }

                return true;
            }

            return false;
        }

        // Write the internal configuration cache to disk if cached mode is activated. If not then this function has no function (double save).
        public bool WriteCache()
        {
            if (this.m_cached_mode)
            {
                return this.WriteConfigData(this.m_cached_config);
            }

            return true;
        }



        // Internal function. Doesnt care about cache or not because it only checks for a variable by name. Stored or cached doesnt matter.
        private bool ReadValue(string name, ref string result)
        {
            result = "";

            try
            {
                // Read configuration data.
                List<cConfigData> config = null;

                if (this.m_cached_mode)
                {
                    config = this.m_cached_config;
                }
                else
                {
                    config = this.ReadConfigData();
                }

                // Find line with variable.
                int index = this.SearchLine(name, config);
                // Returns the first valid item with the exact name; a missing item gives false
                // with result set to empty.
                if (index >= 0)
                {
                    result = config[index].m_value;
                    return true;
                }
            }
            catch
            {

            }

            return false;
        }

        // Internal function. Doesnt care about cache or not because it only checks for a variable by name. Stored or cached doesnt matter.
        private bool ReadValueList(string base_name, ref List<string> result)
        {
            if (result == null)
            {
                result = new List<string>();
            }
            else
            {
                result.Clear();
            }

            try
            {
                List<cConfigData> config = null;

                if (this.m_cached_mode)
                {
                    config = this.m_cached_config;
                }
                else
                {
                    config = this.ReadConfigData();
                }

                
                if (base_name != null && config != null)
                {
                    for (int i = 0; i < config.Count; i++)
                    {
                        // Matches by prefix in file order, so "item_1" and "item_10" both match
                        // "item_" and come back in the order they appear, not sorted numerically.
                        if (config[i].m_name.StartsWith(base_name) && config[i].m_valid)
                        {
                            result.Add(config[i].m_value);
                        }
                    }
                    return true;
                }
                
            }
            catch
            {

            }

            return false;
        }

        // This is the general function that can be used with all varaibles that can be converted by from string to the desired type.
        public bool ReadVariable<T>(string name, ref T item)
        {
            string temp = "";
            if (ReadValue(name, ref temp))
            {
                return Safe.cSafe.ConvertTo<T>(temp, ref item);
            }
            
            return false;
        }

        // Read a string.
        public bool ReadVariable(string name, ref string item, int max_string_length)
        {
            string result = "";
            if (ReadVariable<string>(name, ref result))
            {
                if (max_string_length >= 0)
                {
                    if (result.Length > max_string_length)
                    {
                        // A negative max_string_length means no limit.
                        result = result.Substring(0, max_string_length);
                    }
                }

                item = result;
                return true;
            }
                
            return false;
        }


        // Read a nullable integer. No support yet for special function similar to string where we restrict the length or max/min value.
        public bool ReadVariable(string name, ref int? item)
        {
            // On a failed read the nullable keeps its previous value; it is never set to null
            // here.
            int result = -1;
            if (ReadVariable<int>(name, ref result))
            {
                item = result;
                return true;
            }

            return false;
        }

        // Read a nullable double. No support yet for special function similar to string where we restrict the length or max/min value.
        public bool ReadVariable(string name, ref double? item)
        {
            double result = -1d;
            if (ReadVariable<double>(name, ref result))
            {
                item = result;
                return true;
            }

            return false;
        }

        // Read a Point.
        public bool ReadVariable(string name, ref Point item)
        {
            string result = "";
            if (ReadValue(name, ref result))
            {
                try
                {
                    // Accepts both "x,y" and the Point.ToString form "{X=x,Y=y}", e.g.
                    // "{X=10,Y=20}" reduces to "10,20".
                    string[] positions = result.Replace(" ", "").Replace("{", "").Replace("}", "").Replace("X=", "").Replace("Y=", "").Split(new char[] { ',' });
                    if (positions.Length == 2)
                    {
                        int x_pos = Convert.ToInt32(positions[0]);
                        int y_pos = Convert.ToInt32(positions[1]);

                        // Point is a value type, so the ref parameter is needed for these
                        // assignments to reach the caller.
                        item.X = x_pos;
                        item.Y = y_pos;
                        return true;
                    }
                }
                catch
                {

                }
            }

            return false;
        }

        // Read a Type. This type is in the context of the assembly where the software was compiled, so we may need to set this assembly specifically.
        // This one looks where the software is started.
        public bool ReadVariable(string name, ref Type item)
        {
            string result = "";
            if (ReadValue(name, ref result))
            {
                try
                {    
                    // An unknown name throws here, so false comes back and item is kept.
                    item = Type.GetType(result, true);
                    return true;
                }
                catch
                {

                }
            }

            return false;
        }
        
        // This one can look in any assembly that neeeds to be loaded.
        public bool ReadVariable(string name, ref Type item, string assembly)
        {
            string result = "";
            if (ReadValue(name, ref result))
            {
                try
                {
                    // The assembly name is appended to form an assembly-qualified name, e.g.
                    // "My.Type, MyAssembly".
                    item = Type.GetType(result + ", " + assembly, true);
                    return true;
                }
                catch
                {

                }
            }
            
            return false;
        }

        // Read a List. Here we can no longer rely on fixed parameters since we maximize the size. It can be any type of grow list that we need to adjust. Worst case multiple lists
        // with several base names stored in multiple item lists. Optimum case just one list with a base name.
        // The base name is the key. If we want to load a System.String line1 .. x then basename.
        // For example:
        // List<String> item_list, ReadVariableList("system_data_", ref item_list)
        // For worst case: List<String> item_list, ReadVariableList("custom_file_", ref item_list)
        public bool ReadVariableList<T>(String base_name, ref List<T> item_list)
        {
            List<String> results = null;
            if (ReadValueList(base_name, ref results))
            {
                // Clear the list before loading new items. Ideally it should be empty.
                item_list.Clear();

                // Now we need to figure out how to parse the items in the list..
                foreach (String s in results)
                {
                    T temp = default(T);
                    if (Safe.cSafe.ConvertTo<T>(s, ref temp))
                    {
                        item_list.Add(temp);
                    }
                    else
                    {
                        // Abort loading, below not empty list.
                        return false;
                    }
                }

                return true;
            }

            return false;
        }





        // Search in the stored cache.
        private int SearchLine(string search_name, List<cConfigData> config)
        {
            int result = -1;

            if (search_name != null && config != null)
            {
                // Spaces are left out as in stored names.
                search_name = search_name.Replace(" ", "");
                for (int i = 0; i < config.Count; i++)
                {
                    // Case sensitive match on the valid item's name; invalid raw lines are never
                    // found.
                    if (config[i].m_name == search_name && config[i].m_valid)
                    {
                        result = i;
                        break;
                    }
                }
            }

            return result;
        }



        // Read configuration data from file.
        private List<cConfigData> ReadConfigData()
        {
            List<cConfigData> config = new List<cConfigData>();

            // A missing file gives an empty list, not null, so callers can add to it. A file that
            // is there but cannot be opened or read to its end gives null.
            if (File.Exists(m_filename))
            {
                StreamReader sr = null;

                try
                {
                    sr = File.OpenText(this.m_filename);
                }
                catch
                {
                    if (sr != null)
                    {
                        sr.Close();
                    }
                    sr = null;
                    config = null;
                }

                if (sr != null)
                {
                    bool eof = false;
                    while (!eof)
                    {
                        try
                        {
                            string l = sr.ReadLine();
                            if (l != null)
                            {
                                // Every line is kept, including lines without "=", but
                                // WriteConfigData drops the invalid ones.
                                config.Add(new cConfigData(l));
                            }
                            else
                            {
                                eof = true;
                            }
                        }
                        catch
                        {
                            eof = true;
                            config = null;
                        }
                    }
                    sr.Close();
                }
            }

            return config;
        }

        // Write configuration data to file. False when there is nothing to write or writing failed.
        private bool WriteConfigData(List<cConfigData> config)
        {
            if (config != null)
            {
                StreamWriter sw = null;

                try
                {
                    // CreateText truncates the file before writing, so a failure partway loses the
                    // earlier content.
                    sw = File.CreateText(this.m_filename);
                    for (int i = 0; i < config.Count; i++)
                    {
                        if (config[i].m_valid)
                        {
                            sw.WriteLine(config[i].GetLine());
                        }
                    }
                    sw.Flush();
                    sw.Close();
                    return true;
                }
                catch
                {
                    if (sw != null)
                    {
                        sw.Close();
                    }
                }
            }
            return false;
        }
    }
}
