using System;
using System.IO;
using System.Reflection;


namespace Nimble.Utils
{
    /// <summary>
    /// Contains static methods to interact with embedded resources. 
    /// Only available inside this library.
    /// </summary>
   internal static class Resources
    {

        /// <summary>
        /// Filled on first use by GetAssemblyShortName.
        /// </summary>
        private static string shortName = null;
        /// <summary>
        /// Gets an embedded file.
        /// Call GetEmbeddedFile("MyFile.txt"); and it will look inside "My Product" Assembly for MyProduct.MyFile.txt
        /// </summary>
        /// <param name="fileName">The filename.</param>
        /// <returns>A Stream that represents the file that was found.</returns>
        public static Stream GetEmbeddedFileStream(string fileName)
        {
            // Looks up product.fileName in the executing assembly, e.g. product Tool and file
            // a.txt give Tool.a.txt.
            string product = AssemblyAttributes.AssemblyProduct;
            return GetEmbeddedFileStream(null, product, fileName);
        }

        /// <summary>
        /// Gets the short name for this assembly.
        /// </summary>
        /// <returns>a  <see cref="System.String"/> that contains the assembly name up to the first comma</returns>
        public static string GetAssemblyShortName()
        {
            // Worked out once; the text before the first comma of the full name is the short name.
            if (shortName == null)
            {
                // grab the name, should look something like:
                // MyAssembly, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null
                shortName = Assembly.GetExecutingAssembly().FullName.Split(",".ToCharArray())[0];
            }
            return shortName;
        }

        /// <summary>
        /// Gets a fully qualified path to the folder where this particular product's settings files should live.
        /// </summary>
        /// <returns></returns>
        public static string GetSettingsPath()
        {
            // For example, with product Tool this is a Tool folder under LocalApplicationData; the
            // folder is not created here.
            return System.IO.Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                        AssemblyAttributes.AssemblyProduct);
        }

        /// <summary>
        /// Gets an embedded file stream
        /// </summary>
        /// <example>
        /// Get an embedded file from the "MyApp" Assembly, for "MyApp's" "MyProduct": GetEmbeddedFileStream("MyApp, "MyProduct", "MyFile.txt");
        /// </example>
        /// <param name="assemblyName">Name of the assembly - can be ommited if the resource is in the executing assembly.</param>
        /// <param name="productName">Name of the product for which the resource has been embedded.</param>
        /// <param name="fileName">Name of the file to find.</param>
        /// <returns>
        /// A Stream that represents the file that was found, or NULL if no file at this path was found.
        /// </returns>
        public static Stream GetEmbeddedFileStream(string assemblyName, string productName, string fileName)
        {
            try
            {
                Assembly asm;
                // A null name means the executing assembly; otherwise Assembly.Load takes the name
                // as given.
                if (assemblyName != null)
                {
                    asm = Assembly.Load(assemblyName);
                }
                else
                {
                    asm = Assembly.GetExecutingAssembly();
                }
                Stream s =
                  asm.GetManifestResourceStream(productName + "." + fileName);
                if (s == null)
                {
                    // GetManifestResourceStream returns null rather than throwing when no resource
                    // has that name.
                    throw new Exception("Could not locate embedded resource '" + fileName + 
                    "' in assembly '" + assemblyName + "'");
                }
                return s;
            }
            catch (Exception ex)
            {
               // Every failure, including a failed Assembly.Load, is rethrown as a plain Exception
               // whose message starts with the assembly name, which is empty when it was null.
               throw new Exception(assemblyName + ": " + ex.Message);    
            }
        }
    }
}
