/*
 * Small file helpers and the console error reporter used by every stage of the updater.
 */
using System;
using System.IO;
using System.Linq;

namespace Nimble.Utils
{
    internal static class IOUtils
    {
        public static void EnsurePathExists(string sourcePath)
        {
            if (!Directory.Exists(sourcePath))
            {
                Directory.CreateDirectory(sourcePath);
            }
        }
        /// <summary>
        /// Creates the folder that contains the given file path, not the path itself.
        /// </summary>
        public static void EnsurePathExists(string sourceFile, bool recurse)
        {
            if (!Directory.Exists(Path.GetDirectoryName(sourceFile)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(sourceFile));
            }
        }
        public static string GetInternetFileName(string url)
        {
            if (url == null) return string.Empty;
            return url.Split('/').Last();
        }

        /// <summary>
        /// Writes the message to the log file, with exception details when there is one, prints it
        /// in red on standard output, and sends the exception's message and full text to standard
        /// error.
        /// </summary>
        public static void ConsoleError(Exception ex, string message)
        {
            if (ex != null)
                Log.WriteLine(ex, message);
            else
                Log.WriteLine(message);
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine(message);
            Console.ResetColor();
            if (ex != null)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.ToString());
            }
        }
    }
}
