/*
 * Entry point for a command-line tool that downloads a file, optionally unzips it, copies the
 * result into a folder and optionally starts it. Main first hooks an unhandled-exception reporter
 * and a resolver for embedded DLLs, then hands the arguments to AppContext. Run parses the options
 * into one Settings instance and calls its stages in order: download, unzip, rename a running
 * target, copy, execute. Each stage shares state through that Settings object, and the first stage
 * returning a positive code ends the run with that code as the exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;

using ICSharpCode.SharpZipLib.Zip;
using Nimble.Utils;
using Mono.Options;
using System.Threading;

namespace GrabAndRun
{
    class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // Registered before anything else runs so an exception escaping any stage is reported
            // through IOUtils.ConsoleError, to the log file and the console.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(MyApplication_UnhandledException);
            // Force .dlls to be resolved in assembly
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(AssemblyUtils.AssemblyResolver);

            // The context owns the single Settings object that every stage reads and updates;
            // Run's return value becomes the process exit code.
            AppContext context = new AppContext();
            return context.Run(args);
        }



        static void MyApplication_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            GlobalExceptionHandler(e.Exception);

        }

        static void MyApplication_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception; then the cast yields null and ConsoleError
            // reports only the message text.
            GlobalExceptionHandler(e.ExceptionObject as Exception);
           
        }

        static void GlobalExceptionHandler(Exception e)
        {
            IOUtils.ConsoleError(e, "Unhandled exception");
          
        }

        /// <summary>
        /// To avoid static methods everywhere, we'll create a context to work in
        /// </summary>
        public class AppContext
        {
            Settings settings = new Settings();
            public int Run(string[] args)
            {
                bool show_help = false;

                // Prototypes ending in "=" require a value; the bare flags receive a non-null
                // value when present, so "v != null" turns them on.
                var p = new OptionSet() {
                                            { "u|url=", "The file to download", v => settings.Url = v },
                                            { "n|unzip", "Does the downloaded file need unzipping?", v => settings.Unzip = v != null },
                                            { "p|path=", "The path to store the file, once downloaded",
                                              v => settings.LocalPath = v },
                                            { "r|runit", "Does the downloaded file need to be run?", v => settings.RunIt = v != null },
                                            { "a|args=", "Arguments to pass to the file, if running it",
                                              v => settings.Args = v },
                                              { "z|zip=", "Name of file to unzip, if already present", v => settings.TempFileName = v },
                                              { "e|exec=", "Name of file to execute", v => settings.TargetFileName = v },
                                              { "?|h|help", "Show this message and exit.", v => show_help = v != null }                       
                                        };

                List<string> files;
                try
                {
                    // Unknown options make Parse throw OptionException, which is reported and
                    // gives exit code 1.
                    files = p.Parse(args);
                }
                catch (OptionException e)
                {
                    IOUtils.ConsoleError(e, "Error parsing arguments");
                    return 1;
                }
                // default the chosen options
                if (settings.TempFileName != null && !settings.Unzip)
                {
                    settings.Unzip = true;
                }
                if (settings.TargetFileName != null && !settings.RunIt)
                {
                    settings.RunIt = true;
                }

                // Help is checked after parsing, so it prints and exits 0 even when other options
                // are also given.
                if (show_help)
                {
                    ShowHelp(p);
                    return 0;
                }
                // Every copy step combines its target with LocalPath, so without it nothing can be
                // placed and the run stops with code 2.
                if (String.IsNullOrEmpty(settings.LocalPath))
                {
                    IOUtils.ConsoleError(null, "No Path specified");
                    return 2;
                }
                if (!String.IsNullOrEmpty(settings.Url))
                {
                    // A URL replaces any name given with -z by a fresh temporary file, so the
                    // download is what later stages unzip or copy.
                    settings.TempFileName = Path.GetTempFileName();
                    if (!settings.Download())
                    {
                        return 3;
                    }
                }

                if (settings.Unzip)
                {
                    settings.UnzipTarget();
                }

                // Runs before copying so a running copy of the target has its file moved aside
                // first; code 4 means that rename failed.
                int retval = settings.Wait();
                if (retval > 0)
                    return retval;

                // Extracted archives go through the multi-file copy; a plain download is copied as
                // a single file.
                if (settings.Unzip)
                {
                    retval = settings.CopyZipContents();
                }
                else
                    retval = settings.Copy();

                if (retval > 0)
                    return retval;

                // Execute returns 0 without launching anything when RunIt is off.
                retval = settings.Execute();

                return retval;          
            }     

            /// <summary>
            /// The option list is generated from the OptionSet's prototypes and descriptions, so
            /// new options show up here automatically.
            /// </summary>
            static void ShowHelp(OptionSet p)
            {
                Console.Write("Usage: ");
                Console.ForegroundColor = ConsoleColor.White;
                Console.Write("NimbleUpdate ");
                Console.ResetColor();
                Console.WriteLine("options");
                Console.WriteLine("Download a file and/or unzip it, and/or run it, with arguments.");
                Console.WriteLine();
                Console.WriteLine("Options:");

                p.WriteOptionDescriptions(Console.Out);
            }
        }
    }
}
