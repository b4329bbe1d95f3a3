namespace SupportLibrary.LogConsole
{
  using System;
  using System.Globalization;
  using System.IO;
  using System.Threading;

  /// <summary>
  /// Class to help out with multi-thread log file console output, to catch
  /// bugs, exceptions and run-time information.
  /// </summary>
  public class cLogConsole
  {
    #region Class Members

    /// <summary>
    /// Internal object to help control multi-thread access to the log file.
    /// </summary>
    private static object debug_lock = new object();
    /// <summary>
    /// One shared writer for the whole process; every method here is static.
    /// </summary>
    private static StreamWriter log_writer = null;
    /// <summary>
    /// When true, every method returns at once, and Open and Close report false.
    /// </summary>
    public static bool m_ignore_logging = false;

    #endregion

    /// <summary>
    /// Creates a file to write lines in (append only)
    /// </summary>
    /// <param name="log_file">log file with full directory (\\log.txt)</param>
    /// <returns></returns>
    public static bool OpenOutput(string log_file)
    {
      if (m_ignore_logging)
        return false;

      // The writer is replaced under debug_lock, so a line that another thread logs meanwhile
      // goes to the old or the new file, not to a closed writer.
      lock (debug_lock)
      {
        // Close if it is already opened and re-open. Reopening closes the old writer first, so
        // opening twice never leaves two handles open; if that close fails, nothing is opened.
        if (CloseOutput() == false)
        {
          return false;
        }

        try
        {
          // Open in append mode
          log_writer = new StreamWriter(log_file, true);
          // Go to the end of the file stream.
          log_writer.BaseStream.Seek(0, SeekOrigin.End);
          return true;
        }
        catch
        {
          // On failure the writer is cleared, so Output quietly writes nothing until the next
          // successful open.
          log_writer = null;
        }
      }

      return false;
    }

    /// <summary>
    /// Closes the log file.
    /// </summary>
    /// <returns></returns>
    public static bool CloseOutput()
    {
      if (m_ignore_logging)
        return false;

      lock (debug_lock)
      {
        try
        {
          if (log_writer != null)
          {
            log_writer.Flush();
            log_writer.Close();
            log_writer = null;
          }

          return true;
        }
        catch
        {
          log_writer = null;
        }
      }

      return false;
    }

    /// <summary>
    /// Prints the a line in the text output and flushes the stream to make text immediately
    /// visible in the log console file
    /// </summary>
    /// <param name="text"></param>
    public static void Output(string text)
    {
      if (m_ignore_logging)
        return;

      // The timestamp is taken before the lock, so under contention lines can show slightly out of
      // order.
      string dt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);

      // Lock for multi-thread
      lock (debug_lock)
      {
        // Write only if the file is already opened. We do not want to create a file
        // if not needed (it should be opened with OpenOutput() before)
        try
        {
          if (log_writer != null)
          {
            // Thread.Name is null for unnamed threads, which leaves the name blank and only the ID
            // shown.
            log_writer.WriteLine(dt + ": " + Thread.CurrentThread.Name + " [ID=" + Thread.CurrentThread.ManagedThreadId + "]: " + text);
            // Flushing each line costs speed but keeps the file complete if the process dies.
            log_writer.Flush();
          }
        }
        catch { }
      }
    }
  }
}
