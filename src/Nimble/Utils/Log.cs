using System;
using System.IO;
using System.Diagnostics;

namespace Nimble.Utils
{
    /// <summary>
    /// Appends timestamped text to a log file; the first failure to write turns logging off for the
    /// rest of the process.
    /// </summary>
    internal static class Log
    {

        /// <summary>
        /// Write the given exception with some accompanying text to the log.
        /// Only available inside this library.
        /// </summary>
        /// <param name="ex">The exception.</param>
        /// <param name="message">The message to accompany the exception.</param>
        public static void WriteLine(Exception ex, string message)
        {
            // Two separate writes, each of which opens the file and adds its own timestamp.
            Write(message + ":...");
            WriteLine(ex);
        }

        /// <summary>
        /// Write the given exception to the log.
        /// Only available inside this library.
        /// </summary>
        /// <param name="ex">The exception.</param>
        public static void WriteLine(Exception ex)
        {
            WriteLine(ex.ToString());
            // Walks down the chain of inner exceptions, logging each one in turn.
            if (ex.InnerException != null)
            {
                Write("Inner exception:...");
                WriteLine(ex.InnerException);
            }
        }

        /// <summary>
        /// Writes the given text to the log, and adds a new line.
        /// Only available inside this library.
        /// </summary>
        /// <param name="text">The text to write.</param>
        public static void WriteLine(string text)
        {
            Write(text + Environment.NewLine);
        }

        /// <summary>
        /// Writes the given text to the log, without a new line.
        /// Only available inside this library.
        /// </summary>
        /// <param name="text">The text to write.</param>
        public static void Write(string text)
        {
            StreamWriter writer = null;
            // Once logging is off, every later call returns at once.
            if (!s_writeToLog) return;
            try
            {
                if (LogFilename == null)
                {
                    LogFilename = DefaultLogFilename;
                }
                IOUtils.EnsurePathExists(Path.GetDirectoryName(LogFilename));
                // The file is opened and closed on each call, so each piece of text is on disk
                // before the next step runs.
                writer = File.AppendText(LogFilename);
                writer.Write(String.Format("[{0:yyyy-MM-dd HH:mm:ss}] {1}", DateTime.Now, text));
            }
            catch (Exception ex)
            {
                // give up
                Debug.WriteLine(ex);
                // Any failure, e.g. an unwritable folder, turns logging off for good instead of
                // breaking the caller.
                s_writeToLog = false;
                return;
            }
            finally
            {
                try
                {
                    if (writer != null)
                        writer.Close();
                }
                catch (IOException ex)
                {
                    // give up
                    Debug.WriteLine(ex);
                    s_writeToLog = false;
                }
            }
        }
      
        /// <summary>
        /// Write out a string, with formatting and arguments, as per string.Format
        /// </summary>
        public static void WriteLine(string format, params object[] args)
        {
            WriteLine(String.Format(format, args));
        }


        /// <summary>
        /// Gets the default log filename.
        /// </summary>
        /// <value>The default log filename.</value>
        public static string DefaultLogFilename = Path.Combine(Resources.GetSettingsPath(), AssemblyAttributes.AssemblyProduct + ".log");

        /// <summary>
        /// The filename of the log file currently being written to.
        /// </summary>
        public static string LogFilename = null;

        private static bool s_writeToLog = true;

    }
}
