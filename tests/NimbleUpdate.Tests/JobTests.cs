/*
 * Tests the updater by calling its entry point in-process, then checking exit codes, console text
 * and the files left behind; a few tests start real processes instead. xUnit builds a new instance
 * for each test, so each test gets its own fresh temp folder from the constructor, and Dispose
 * removes it. Zip archives are built on the fly into that folder, and Serve supplies a local HTTP
 * server for the download tests. RunAndRead swaps the global console writer, so these tests must
 * not run in parallel with others that write to the console.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using GrabAndRun;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace NimbleUpdate.Tests
{
    // One class, so that the tests that swap the console and share the temp folder run one at a time
    public class JobTests : IDisposable
    {
        /// <summary>
        /// Path of the built program assembly, used both as a runnable exe to put into archives and
        /// as known bytes to compare against.
        /// </summary>
        static readonly string exe = typeof(Program).Assembly.Location;
        /// <summary>
        /// A GUID-named folder, so parallel test runs never collide.
        /// </summary>
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "nimble-" + Guid.NewGuid())).FullName;

        public void Dispose()
        {
            // Recursive, so anything the program unpacked or renamed inside the folder goes too.
            Directory.Delete(dir, true);
        }

        static int Run(params string[] args)
        {
            return new Program.AppContext().Run(args);
        }

        /// <summary>
        /// Captures everything Run prints; the finally puts the real console back even when Run
        /// throws, so later tests do not write into a dead StringWriter.
        /// </summary>
        static string RunAndRead(out int code, params string[] args)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                code = Run(args);
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        static byte[] Text(string text)
        {
            return Encoding.UTF8.GetBytes(text);
        }

        /// <summary>
        /// Writes the entries in the given order; a name ending in "/" with empty data becomes a
        /// folder entry.
        /// </summary>
        string Zip(string name, params (string Name, byte[] Data)[] entries)
        {
            string path = Path.Combine(dir, name);
            using (ZipOutputStream zip = new ZipOutputStream(File.Create(path)))
            {
                foreach (var entry in entries)
                {
                    zip.PutNextEntry(new ZipEntry(entry.Name));
                    zip.Write(entry.Data, 0, entry.Data.Length);
                }
            }
            return path;
        }

        // Serves the given files on 127.0.0.1 until disposed; any other path answers 404
        static HttpListener Serve(Dictionary<string, byte[]> files, out string root)
        {
            // Binding port 0 makes the OS pick a free port; the probe is stopped so HttpListener
            // can take that same port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            root = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(root);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try
                    {
                        // GetContext throws once the listener is disposed, which ends this loop
                        // and the thread.
                        context = listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    byte[] data;
                    // The request path "/app.zip" becomes the key "app.zip".
                    if (files.TryGetValue(context.Request.Url.AbsolutePath.TrimStart('/'), out data))
                        context.Response.OutputStream.Write(data, 0, data.Length);
                    else
                        context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        [Fact]
        public void HelpListsEveryOption()
        {
            int code;
            string help = RunAndRead(out code, "-h");
            Assert.Equal(0, code);
            Assert.Contains("Usage: NimbleUpdate", help);
            foreach (string option in new[] { "--url=", "--unzip", "--path=", "--runit", "--args=", "--zip=", "--exec=", "--help" })
                Assert.Contains(option, help);
        }

        [Fact]
        public void UrlWithoutValueReturns1()
        {
            // "-u" is the last argument, so it has no value, and Run is expected to return 1.
            Assert.Equal(1, Run("-p", dir, "-u"));
        }

        [Fact]
        public void NoPathReturns2()
        {
            int code;
            // A zip alone with no "-p" must give code 2 and a message.
            string output = RunAndRead(out code, "-z", Zip("app.zip", ("one.txt", Text("1"))));
            Assert.Equal(2, code);
            Assert.Contains("No Path specified", output);
        }

        [Fact]
        public void ZipOnDiskFillsPathAndKeepsOldFiles()
        {
            // two.txt lies in a folder that has an entry of its own; it is copied into the path without that folder
            string folder = "nimble-" + Guid.NewGuid() + "/";
            // The folder entry has a GUID name because the program unpacks through the system temp
            // folder; the last line of this test removes that folder.
            string zip = Zip("app.zip", ("one.txt", Text("1")), (folder, new byte[0]), (folder + "two.txt", Text("2")));
            string target = Directory.CreateDirectory(Path.Combine(dir, "out")).FullName;
            Assert.Equal(0, Run("-z", zip, "-p", target));
            // Changing one.txt between two identical runs shows that the second run keeps the
            // previous file rather than overwriting it.
            File.WriteAllText(Path.Combine(target, "one.txt"), "old");

            Assert.Equal(0, Run("-z", zip, "-p", target));
            Assert.Equal("1", File.ReadAllText(Path.Combine(target, "one.txt")));
            Assert.Equal("2", File.ReadAllText(Path.Combine(target, "two.txt")));
            string kept = Assert.Single(Directory.GetFiles(target, "one.txt.2*"));
            // The kept copy is the old name plus a 14-digit suffix; the "2*" search pattern relies
            // on that suffix starting with 2.
            Assert.Matches(@"one\.txt\.\d{14}$", kept);
            Assert.Equal("old", File.ReadAllText(kept));
            // two.txt was unchanged but is still kept, so a copy is made for every file that gets
            // replaced.
            Assert.Single(Directory.GetFiles(target, "two.txt.2*"));
            Directory.Delete(Path.Combine(Path.GetTempPath(), folder), true);
        }

        [Fact]
        public void ZipEntryOutsideTempIsRefused()
        {
            string name = "nimble-" + Guid.NewGuid() + ".txt";
            // The "../" entry would resolve one level above the temp folder; the run must throw
            // IOException and write nothing there.
            string zip = Zip("evil.zip", ("../" + name, Text("x")));
            Assert.Throws<IOException>(() => Run("-z", zip, "-p", dir));
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "..", name)));
        }

        [Fact]
        public void DownloadsAndUnzips_MissingUrlReturns3()
        {
            string root;
            byte[] zip = File.ReadAllBytes(Zip("app.zip", ("fetched.txt", Text("fetched"))));
            using (Serve(new Dictionary<string, byte[]> { { "app.zip", zip } }, out root))
            {
                // With "-n" the downloaded archive is unpacked into the path.
                Assert.Equal(0, Run("-u", root + "app.zip", "-n", "-p", dir));
                Assert.Equal("fetched", File.ReadAllText(Path.Combine(dir, "fetched.txt")));
                // The server answers 404 for this name, which the program is expected to report as
                // code 3.
                Assert.Equal(3, Run("-u", root + "missing.zip", "-n", "-p", dir));
            }
        }

        [Fact]
        public void DownloadOnlyStoresTheFileUnderTheUrlsName()
        {
            string root;
            using (Serve(new Dictionary<string, byte[]> { { "notes.txt", Text("notes") } }, out root))
            {
                // Without "-n" nothing is unpacked, and the body is saved under the last segment
                // of the URL.
                Assert.Equal(0, Run("-u", root + "notes.txt", "-p", dir));
            }
            Assert.Equal("notes", File.ReadAllText(Path.Combine(dir, "notes.txt")));
        }

        [Fact]
        public void StartsFirstExeWithArgs_FailedLaunchReturns32()
        {
            string inner = Zip("inner.zip", ("started.txt", Text("started")));
            // readme.txt comes first, so only tool.exe can be the file that "-r" starts.
            string zip = Zip("tool.zip", ("readme.txt", Text("r")), ("tool.exe", File.ReadAllBytes(exe)));
            string second = Directory.CreateDirectory(Path.Combine(dir, "second")).FullName;
            // the started tool.exe is NimbleUpdate itself, told by -a to unzip inner.zip into second
            Assert.Equal(0, Run("-z", zip, "-p", dir, "-r", "-a", "-z \"" + inner + "\" -p \"" + second + "\""));
            // The started process runs on its own after Run has already returned 0, so the test
            // polls for its output for up to a minute.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(second, "started.txt")), 60000));

            // "-e" names a file that does not exist, so the launch fails, which must give 32.
            Assert.Equal(32, Run("-z", zip, "-p", dir, "-e", Path.Combine(dir, "missing")));
        }

        [Fact]
        public void RunningTargetIsRenamedSoTheNewFileTakesItsPlace()
        {
            string app = Path.Combine(dir, "app");
            // A copy of /bin/sleep stands in for a running program whose file is still held open;
            // this test needs a Unix system.
            File.Copy("/bin/sleep", app);
            using (Process running = Process.Start(app, "60"))
            {
                try
                {
                    SpinWait.SpinUntil(() => Process.GetProcessesByName("app").Length > 0, 10000);
                    string zip = Zip("new.zip", ("app", File.ReadAllBytes(exe)));
                    // "-a -h" makes the newly started app only print help and exit.
                    Assert.Equal(0, Run("-z", zip, "-p", dir, "-e", app, "-a", "-h"));
                    string kept = Assert.Single(Directory.GetFiles(dir, "app.2*"));
                    // The running file was renamed to a suffixed name, while the new bytes took
                    // its original name.
                    Assert.Equal(File.ReadAllBytes("/bin/sleep"), File.ReadAllBytes(kept));
                    Assert.Equal(File.ReadAllBytes(exe), File.ReadAllBytes(app));
                }
                finally
                {
                    // In finally, so the 60-second sleep never outlives a failing assertion.
                    running.Kill();
                }
            }
        }

        [Fact]
        public void ExeAloneRunsOnItsEmbeddedLibraries()
        {
            string alone = Path.Combine(Directory.CreateDirectory(Path.Combine(dir, "alone")).FullName, "NimbleUpdate.exe");
            // The copy has no DLLs beside it, so an exit code of 0 together with the unpacked file
            // shows the exe brings its libraries inside itself.
            File.Copy(exe, alone);
            string zip = Zip("app.zip", ("alone.txt", Text("alone")));
            using (Process run = Process.Start(new ProcessStartInfo("mono", "\"" + alone + "\" -z \"" + zip + "\" -p \"" + dir + "\"") { UseShellExecute = false }))
            {
                run.WaitForExit();
                Assert.Equal(0, run.ExitCode);
            }
            Assert.Equal("alone", File.ReadAllText(Path.Combine(dir, "alone.txt")));
        }
    }
}
