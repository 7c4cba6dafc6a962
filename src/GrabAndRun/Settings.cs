/*
 * Holds the options parsed by Program and performs each stage of the run against them. Download
 * fills TempFileName, UnzipTarget extracts into the temp folder, records the paths in fileNames
 * and may choose TargetFileName, Wait moves a running target's file aside, CopyZipContents or Copy
 * places files in LocalPath, and Execute starts TargetFileName. Because these stages pass results
 * through the properties and fileNames, they only work in that order. Failures are logged and
 * turned into the codes 4, 8, 16 and 32, except in UncompressZip, whose exceptions propagate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using ICSharpCode.SharpZipLib.Zip;
using System.Diagnostics;
using Nimble.Utils;

namespace GrabAndRun
{
    class Settings
    {
        internal bool Download()
        {
            using (WebClient client = new WebClient())
            {
                // Uses the system proxy with the current user's credentials so the download also
                // works behind an authenticating proxy.
                client.Proxy = WebRequest.DefaultWebProxy;
                client.Proxy.Credentials = CredentialCache.DefaultCredentials;

                try
                {
                    // Writes over the empty file GetTempFileName created; only WebException is
                    // handled here, other exceptions reach the unhandled-exception handler.
                    client.DownloadFile(Url, TempFileName);
                }
                catch (WebException e)
                {
                    IOUtils.ConsoleError(e, "Error downloading file");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Flattens the extracted tree: each file lands in LocalPath under its own name only, so
        /// "temp\bin\app.exe" becomes LocalPath\app.exe.
        /// </summary>
        internal int CopyZipContents()
        {
            bool single = false;
            int retval = 0;
            // Without an extraction list the temporary file itself is the single file to copy, and
            // it is renamed after TargetFileName.
            if (fileNames == null)
            {
                fileNames = new string[] { TempFileName };
                single = true;
            }
            foreach (string tmp in fileNames)
            {
                // have  to copy this into the output_dir at the location of the target exe
                string target = Path.Combine(LocalPath, Path.GetFileName(tmp));
                if (single)
                {
                    target = Path.Combine(LocalPath, Path.GetFileName(TargetFileName));
                }

                try
                {
                    // Keep the old file for the archives
                    if (File.Exists(target))
                    {
                        // The previous file is kept beside the new one with a yyyyMMddHHmmss
                        // local-time suffix; if a file with that suffix already exists, Move
                        // throws IOException and this file gets code 8.
                        File.Move(target, target + "." + DateTime.Now.ToString("yyyyMMddHHmmss"));
                    }
                    File.Copy(tmp, target, true);
                }
                catch (IOException ex)
                {
                    IOUtils.ConsoleError(ex, string.Format("Could not copy from {0} to {1}", tmp, target));
                    // A failed file does not stop the loop; the remaining files are still copied
                    // and 8 is returned at the end.
                    retval = 8;
                }
            }
            return retval;
        }

        internal int Copy()
        {
            int retval = 0;
            string tmp = TempFileName;
            // The destination name is TargetFileName's file name, otherwise the last URL segment,
            // so ".../files/setup.exe" becomes LocalPath\setup.exe; unlike the zip path, an
            // existing file is overwritten without being kept.
            string target = Path.Combine(LocalPath, Path.GetFileName(TargetFileName ?? IOUtils.GetInternetFileName(Url)));
            try
            {
                File.Copy(tmp, target, true);
            }
            catch (IOException ex)
            {
                IOUtils.ConsoleError(ex, string.Format("Could not copy from {0} to {1}", tmp, target));
                retval = 16;
            }
            return retval;
        }

        internal int Execute()
        {
            if (RunIt)
            {
                try
                {
                    // The process is started and not waited on, so code 32 reports only a failed
                    // launch, never the program's own exit code.
                    Process app = new Process();
                    app.EnableRaisingEvents = false;
                    app.StartInfo.FileName = TargetFileName;
                    app.StartInfo.Arguments = Args;
                    // With shell execution off, FileName must name an executable directly rather
                    // than a document opened by association.
                    app.StartInfo.UseShellExecute = false;
                    app.StartInfo.RedirectStandardOutput = false;
                    app.Start();
                }
                catch (Exception e)
                {
                    IOUtils.ConsoleError(e, "Error launching file");
                    return 32;
                }
            }
            return 0;
        }

        internal int Wait()
        {
            int retval = 0;

            // If the target is currently running, rename its file so it can be replaced
            Process[] processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(TargetFileName));
            if (processes.Length > 0)
            {
                foreach (Process p in processes)
                {
                    if (p.MainModule.FileName.ToLowerInvariant() == TargetFileName.ToLowerInvariant())
                    {
                        try
                        {
                            if (File.Exists(TargetFileName))
                            {
                                File.Move(TargetFileName, TargetFileName + "." + DateTime.Now.ToString("yyyyMMddHHmmss"));
                            }
                        }
                        catch (Exception e)
                        {
                            IOUtils.ConsoleError(e, "Could not rename " + TargetFileName);
                            retval = 4;
                        }
                        break;
                    }
                }
            }
            return retval;
        }

        internal void UnzipTarget()
        {
            // The extracted full paths are kept for CopyZipContents.
            fileNames = UncompressZip(TempFileName);
        }

        /// <summary>
        /// Stays null until UnzipTarget runs.
        /// </summary>
        private string[] fileNames = null;
        private string[] UncompressZip(string sFile)
        {
            List<string> files = new List<string>();
            string temp_path = System.IO.Path.GetTempPath();
            string temp_root = Path.GetFullPath(temp_path);
            // The trailing separator keeps the prefix check below from accepting a sibling folder
            // such as "Temp2" as inside "Temp".
            if (!temp_root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                temp_root += Path.DirectorySeparatorChar;
            }
            using (ZipInputStream s = new ZipInputStream(File.OpenRead(sFile)))
            {
                ZipEntry theEntry;
                while ((theEntry = s.GetNextEntry()) != null)
                {
                    // GetFullPath collapses ".." segments, so an entry like "..\x.exe" resolves
                    // outside the temp folder and the whole extraction aborts with the exception
                    // below.
                    string filename = Path.GetFullPath(Path.Combine(temp_path, theEntry.Name));
                    if (!filename.StartsWith(temp_root, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new IOException(string.Format("Zip entry '{0}' lies outside the folder {1}", theEntry.Name, temp_root));
                    }
                    if (theEntry.IsDirectory)
                    {
                        continue;
                    }

                    // When no executable was named, the first .exe entry in archive order becomes
                    // the target, placed in LocalPath where the copy step will put it.
                    if (String.IsNullOrEmpty(TargetFileName) && Path.GetExtension(filename).ToLower() == ".exe") // if a specific exe doesn't have a path or filename, the first .exe we see
                    {
                        TargetFileName = Path.Combine(LocalPath, Path.GetFileName(filename));
                    }
                    IOUtils.EnsurePathExists(filename, true);
                    using (FileStream streamWriter = File.Create(filename))
                    {
                        files.Add(filename);
                        long size = theEntry.Size;
                        // The buffer matches the entry's declared size when known and is 4096
                        // bytes when the size is unknown (negative); for a zero-size entry the
                        // first Read returns 0 and an empty file is written.
                        byte[] data = new byte[size >= 0 ? size : 4096];
                        while (true)
                        {
                            size = s.Read(data, 0, data.Length);
                            if (size > 0)
                            {
                                streamWriter.Write(data, 0, (int)size);
                            }
                            else
                            {
                                break;
                            }

                        }

                        streamWriter.Close();
                    }
                }
            }
            return files.ToArray();
        }

        internal string Url
        {
            get;
            set;
        }

        internal string LocalPath
        {
            get;
            set;
        }

        internal string TempFileName
        {
            get;
            set;
        }

        internal string TargetFileName
        {
            get;
            set;
        }

        internal bool Unzip
        {
            get;
            set;
        }

        internal bool RunIt
        {
            get;
            set;
        }

        internal string Args
        {
            get;
            set;
        }

    }
}
