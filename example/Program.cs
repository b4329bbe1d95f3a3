/*
 * Picks one of two update paths from the first argument and returns 2 on a bad command line. Each
 * path attaches a device object at COM1, fills probit_list through the bootloader's GetProbitList,
 * takes its first entry as the connection and runs MainThread on the calling thread before reading
 * m_logdata and m_download_result. The STM path hands its one file to SetFirmwareParameters, while
 * the AT91 path hands every file to the constructor with a level each.
 */
using Bootloader.CalviLor;
using Bootloader.QuavaRia;
using ProbitAPI;
using System;
using System.Collections.Generic;

namespace Example
{
    /// <summary>
    /// Plays the caller of the bootloaders: attaches a device stand-in, finds it through
    /// GetProbitList and runs one update, then prints the log and the result.
    ///   Example.exe stm FIRMWARE.bin
    ///   Example.exe at91 FILE1.bin [FILE2.bin ...]
    /// </summary>
    class Program
    {
        const int PAGE_SIZE = 256;
        const int MAX_NUM_PAGES = 256;

        static int Main(string[] args)
        {
            if (args.Length < 2 || (args[0] != "stm" && args[0] != "at91"))
            {
                Console.WriteLine("usage: Example.exe stm FIRMWARE.bin | at91 FILE1.bin [FILE2.bin ...]");
                return 2;
            }

            List<cProbitConnectionInfo> probit_list = new List<cProbitConnectionInfo>();
            string logdata;
            int download_result;
            if (args[0] == "stm")
            {
                // PAGE_SIZE * MAX_NUM_PAGES gives 65536 bytes of flash, matching the page size and
                // count later passed to the bootloader; false makes the device accept the 0x43
                // erase command only.
                new cSTM32BootloaderStandIn(0x0413, PAGE_SIZE * MAX_NUM_PAGES, false).Attach("COM1");
                cBootloaderSTM bootloader = new cBootloaderSTM(null);
                bootloader.GetProbitList(probit_list);
                bootloader.SetFirmwareParameters(args[1], null, PAGE_SIZE, MAX_NUM_PAGES);
                bootloader.SetConnectionParameters(probit_list[0], "");
                bootloader.MainThread();
                logdata = bootloader.m_logdata;
                download_result = bootloader.m_download_result;
            }
            else
            {
                new cAT91BootloaderStandIn().Attach("COM1");
                List<string> filenames = new List<string>();
                List<int> download_levels = new List<int>();
                for (int i = 1; i < args.Length; i++)
                {
                    filenames.Add(args[i]);
                    // Levels follow the argument order from 0: FILE1.bin FILE2.bin give the lists
                    // [FILE1.bin, FILE2.bin] and [0, 1].
                    download_levels.Add(i - 1);
                }
                cBootloaderAT91 bootloader = new cBootloaderAT91(filenames, null, download_levels, PAGE_SIZE, MAX_NUM_PAGES, null);
                bootloader.GetProbitList(probit_list);
                bootloader.SetConnectionParameters(probit_list[0], "");
                bootloader.MainThread();
                logdata = bootloader.m_logdata;
                download_result = bootloader.m_download_result;
            }

            Console.WriteLine(logdata.TrimEnd());
            Console.WriteLine("Result: " + download_result.ToString());
            // Result 1 becomes exit code 0 and any other result becomes 1.
            return download_result == 1 ? 0 : 1;
        }
    }
}
