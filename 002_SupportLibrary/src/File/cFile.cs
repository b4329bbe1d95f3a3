/*
 * Builds collision-free folder and file names, optionally prefixed with a clock stamp, by
 * appending "(n)" until Directory.Exists or File.Exists reports the name as free. The input names
 * are first stripped of the characters listed in not_allowed by the two Normalize methods, which
 * keep '\\' and ':' in path names. The name-finding methods only test for existence and create
 * nothing on disk. Each returns false once MAX_RECORD_RETRIES suffixes are all taken. GetFileList
 * is a separate lookup that returns null instead of throwing.
 */
using System.Windows.Forms;
using System;
using System.IO;
using SupportLibrary.Time;

namespace SupportLibrary.File
{
    public static class cFile
    {
        /// <summary>
        /// This is the program path where the *.exe file resides.
        /// </summary>
        public static string PROGRAM_PATH = new FileInfo(Application.ExecutablePath).DirectoryName;
        /// <summary>
        /// This is the max count of retries when searching for a free name.
        /// </summary>
        public static int MAX_RECORD_RETRIES = 100000;

        /************************************************************************
         *                             VARIABLES
         * **********************************************************************
         */
        #region variables

        public static string[] not_allowed = new string[] { "\\", "/", ":", "*", "?", "\"", "<", ">", "|" };

        /// <summary>
        /// The stamp uses hyphens between hours, minutes and seconds, so it contains no ':' that
        /// the normalizers would strip.
        /// </summary>
        public static string timeformat = "yyyy-MM-dd HH-mm-ss";
        #endregion

        #region folder handling
        /// <summary>
        /// This function returns a folder name that is not yet taken in the path.
        /// </summary>
        public static bool GetValidFoldername(ref string valid_folder_name, string path, string folder_name, bool use_time_info, bool folder_name_only)
        {
            bool success = false;

            string time_info = "";
            if (use_time_info)
            {
                time_info = cTime.GetClockTimeNow(timeformat) + " ";
            }

            path = cFile.NormalizePathname(path);
            folder_name = cFile.NormalizePathname(folder_name);

            // valid_folder_name holds only the name part until the end, so that a suffix can be
            // appended before the path is optionally prepended.
            valid_folder_name = time_info + folder_name;

            string folder = path + "\\" + valid_folder_name;

            if (Directory.Exists(folder))
            {
                // This overload starts counting at 0, unlike the others, so an existing "Logs"
                // becomes "Logs(0)" when that name is free.
                for (int i = 0; i < MAX_RECORD_RETRIES; ++i)
                {
                    if (!Directory.Exists(folder + "(" + i.ToString() + ")"))
                    {
                        valid_folder_name += "(" + i.ToString() + ")";
                        success = true;
                        break;
                    }
                }
            }
            else
            {
                success = true;
            }

            if (!folder_name_only)
            {
                // The path is prepended whether or not a free name was found.
                valid_folder_name = path + "\\" + valid_folder_name;
            }

            return success;
        }

        /// <summary>
        /// This function returns the folder that the user wanted if the path_name is not taken.
        /// </summary>
        public static bool GetValidFoldername(ref string valid_path, string path)
        {
            bool success = false;

            path = cFile.NormalizePathname(path);

            string folder = path;

            if (Directory.Exists(folder))
            {
                // The whole path is the candidate here, so "C:\\out\\run" becomes
                // "C:\\out\\run(1)" when the first is taken.
                for (int i = 1; i < MAX_RECORD_RETRIES; ++i)
                {
                    if (!Directory.Exists(folder + "(" + i.ToString() + ")"))
                    {
                        folder += "(" + i.ToString() + ")";
                        success = true;
                        break;
                    }
                }
            }
            else
            {
                success = true;
            }

            valid_path = folder;

            return success;
        }
        #endregion

        #region directory handling

        /// <summary>
        /// This funtion returns a valid file_name without an existing one
        /// </summary>
        public static bool GetValidFilename(ref string valid_file_name, string path, string name, string extension, bool use_time_info)
        {
            bool success = false;

            string time_info = "";
            if (use_time_info)
            {
                time_info = cTime.GetClockTimeNow(timeformat) + " ";
            }

            path = cFile.NormalizePathname(path);
            name = cFile.NormalizeFilename(name);
            // Extensions are expected to carry their dot, which is not in not_allowed and survives
            // normalization; the suffix is placed before it, so "data.csv" becomes "data(1).csv".
            extension = cFile.NormalizeFilename(extension);

            string file = path + "\\" + time_info + name;

            if (System.IO.File.Exists(file + extension))
            {
                for (int i = 1; i < MAX_RECORD_RETRIES; ++i)
                {
                    if (!System.IO.File.Exists(file + "(" + i.ToString() + ")" + extension))
                    {
                        file += "(" + i.ToString() + ")";
                        success = true;
                        break;
                    }
                }
            }
            else
            {
                success = true;
            }

            valid_file_name = file + extension;

            return success;
        }

        public static bool GetValidFilename(ref string valid_file_name1, ref string valid_file_name2, string path, string name, string extension1, string extension2, bool use_time_info)
        {
            bool success = false;

            string time_info = "";
            if (use_time_info)
            {
                time_info = cTime.GetClockTimeNow(timeformat) + " ";
            }

            path = cFile.NormalizePathname(path);
            name = cFile.NormalizeFilename(name);
            extension1 = cFile.NormalizeFilename(extension1);
            extension2 = cFile.NormalizeFilename(extension2);

            string file = path + "\\" + time_info + name;

            // A single suffix must be free for both extensions, so the two returned files always
            // share one base name. If "log.txt" exists but "log.bin" does not, both become "(1)"
            // names once "log(1).txt" and "log(1).bin" are both free.
            if (System.IO.File.Exists(file + extension1) || System.IO.File.Exists(file + extension2))
            {
                for (int i = 1; i < MAX_RECORD_RETRIES; ++i)
                {
                    if (!System.IO.File.Exists(file + "(" + i.ToString() + ")" + extension1) && 
                        !System.IO.File.Exists(file + "(" + i.ToString() + ")" + extension2))
                    {
                        file += "(" + i.ToString() + ")";
                        success = true;
                        break;
                    }
                }
            }
            else
            {
                success = true;
            }

            valid_file_name1 = file + extension1;
            valid_file_name2 = file + extension2;

            return success;
        }
        #endregion

        /// <summary>
        /// This function returns all filenames received by the search_pattern.
        /// </summary>
        public static string[] GetFileList(string path, string search_pattern)
        {
            if(Directory.Exists(path))
            {
                try
                {
                    return Directory.GetFiles(path, search_pattern);
                }
                catch
                {

                }
            }
            // Callers must handle null, returned for a missing folder or a failed search,
            // separately from an empty array, which means no matches.
            return null;
        }

        /************************************************************************
         *                             UTILITY
         * **********************************************************************
         */
        #region utility

        /// <summary>
        /// This function switches the chars not allowed in file names to "".
        /// </summary>
        public static string NormalizeFilename(string file_name)
        {
            foreach(string not_allow in not_allowed)
            {
                // Each forbidden character is removed rather than replaced, so "a:b?.txt" becomes
                // "ab.txt"; a null name throws a NullReferenceException.
                file_name = file_name.Replace(not_allow, "");
            }
            return file_name;
        }

        /// <summary>
        /// This function switches the chars not allowed in path names to "".
        /// </summary>
        public static string NormalizePathname(string path_name)
        {
            foreach (string not_allow in not_allowed)
            {
                // Backslashes and colons are kept so that drive letters and separators survive,
                // but '/' is removed, so "C:/data" becomes "C:data".
                if(not_allow != "\\" && not_allow != ":")
                {
                    path_name = path_name.Replace(not_allow, "");
                }
            }
            return path_name;
        }

        #endregion
    }
}
