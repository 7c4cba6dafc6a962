/*
 * Serves assembly loads from DLLs embedded as manifest resources of the executing assembly and can
 * also write such a resource to disk. AssemblyResolver maps a requested name to a resource through
 * GetResourceName, loads it from bytes and caches the result by short name. ExtractResource uses
 * the same name matching but copies the stream to a file and records its path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Nimble.Utils
{
    internal static class AssemblyUtils
    {
        /// <summary>
        /// Only successful loads are cached; a name with no matching resource is searched again on
        /// every request.
        /// </summary>
        private static Dictionary<string, System.Reflection.Assembly> libs = new Dictionary<string, System.Reflection.Assembly>();
        private static string[] libNames;

        public static System.Reflection.Assembly AssemblyResolver(object sender, ResolveEventArgs args)
        {
            string shortName = new AssemblyName(args.Name).Name;
            if (shortName.EndsWith("Serializers")) // Ignore auto serializers that cannot be found
            {
                // Returning null lets the runtime continue with its normal failure for that
                // assembly.
                return null;
            }
            if (libs.ContainsKey(shortName))
            {
                return libs[shortName];
            }
            string resourceName = GetResourceName(shortName);
            if (resourceName == null)
            {
                return null;
            }
            // Caching before returning means later requests for the same short name get this same
            // Assembly instance.
            libs[shortName] = LoadAssembly(resourceName);
            return libs[shortName];
        }

        private static System.Reflection.Assembly LoadAssembly(string resourceName)
        {
            using (Stream ms = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                using (BinaryReader br = new BinaryReader(ms))
                {
                    // The whole resource is read into memory and loaded from bytes, so the
                    // assembly has no file location on disk.
                    byte[] buffer = br.ReadBytes((int)ms.Length);
                    return System.Reflection.Assembly.Load(buffer);
                }
            }
        }

        private static string GetResourceName(string shortName)
        {
            if (libNames == null)
            {
                // The resource list is fetched once and reused for every lookup.
                libNames = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceNames();
            }
            string name = null;
           
            foreach (string s in libNames)
            {
                // Example: short name "Mono.Options" matches a resource
                // "GrabAndRun.Mono.Options.dll"; the loop keeps going, so when several resources
                // match, the last one listed wins.
                if (s.Contains("." + shortName + ".dll") || s.EndsWith("." + shortName))
                {
                    name = s;
                }
            }
          
            return name;
        }

 
        private static List<string> extractedFilesToCleanup = new List<string>();

        internal static string ExtractResource(string filename, string directory)
        {
            System.Reflection.Assembly a = System.Reflection.Assembly.GetExecutingAssembly();
            string outputFilename = null;
            string shortName = new System.Reflection.AssemblyName(filename).Name;
            string resourceName = GetResourceName(shortName);
            if (resourceName == null)
            {
                throw new System.ArgumentException("No such resource -- " + filename);
            }
            using (System.IO.Stream resourceStream = a.GetManifestResourceStream(resourceName))
            {
                // FileInfo.Create truncates any existing file with that name.
                outputFilename = System.IO.Path.Combine(directory, filename);
                System.IO.FileInfo outputFile = new System.IO.FileInfo(outputFilename);
                using (System.IO.FileStream outputStream = outputFile.Create())
                {
                    // Copy the resource stream into the output file.
                    byte[] buffer = new byte[4096];
                    int numRead;
                    while ((numRead = resourceStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        outputStream.Write(buffer, 0, numRead);
                    }
                }
            }
            // Each extracted path is recorded in extractedFilesToCleanup.
            extractedFilesToCleanup.Add(outputFilename);
            return outputFilename;
        }
    }
}
