/*
 * Loads assemblies into memory at startup and serves them to the runtime when it cannot find a
 * referenced assembly. Sources are every embedded resource ending in ".dll" plus
 * "Telerik.*.gz.dll" files beside the executable, and names ending in ".gz.dll" are gunzipped
 * first. Each assembly is stored under its bare file name. Main fills the dictionary, then hooks
 * AssemblyResolve, then starts App, so references App needs can be answered from the dictionary.
 */
namespace Dorvevik.Bootloader
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Reflection;
    using System.Resources;
    using Telerik.Windows.Controls;

    internal class Program
    {
        /// <summary>
        /// Keys take the form "Foo.dll", the same form the AssemblyResolve handler builds from a
        /// requested name.
        /// </summary>
        public static Dictionary<string, Assembly> Assemblies = new Dictionary<string, Assembly>();
        private static Assembly executingAssembly = Assembly.GetExecutingAssembly();

        private static void AddAssembly(string name)
        {
            byte[] dst = null;
            byte[] buffer = new byte[4];
            Stream compressedStream = null;
            int size = 0;
            int count = 0;
            // Resource names begin with the root namespace; any other name, such as a full path
            // from Directory.GetFiles, is opened as a file.
            if (name.StartsWith("Dorvevik.Bootloader."))
            {
                compressedStream = executingAssembly.GetManifestResourceStream(name);
                if (name.StartsWith("Dorvevik.Bootloader.packages."))
                {
                    int index = name.IndexOf(".lib.");
                    // Keeps everything after the first ".lib.", e.g.
                    // "Dorvevik.Bootloader.packages.x.lib.Foo.dll" becomes "Foo.dll". If ".lib."
                    // is absent, IndexOf gives -1 and only the first four characters are cut.
                    name = name.Substring(index + 5);
                }
                else
                {
                    // For example "Dorvevik.Bootloader.Dlls.Bar.gz.dll" becomes "Bar.gz.dll".
                    name = name.Replace("Dorvevik.Bootloader.Dlls.", "");
                }
            }
            else
            {
                compressedStream = File.Open(name, FileMode.Open, FileAccess.Read);
                name = Path.GetFileName(name);
            }
            if (name.EndsWith(".gz.dll"))
            {
                // leaveOpen is true so compressedStream stays usable for the second decompression
                // pass.
                using (GZipStream sizingStream = new GZipStream(compressedStream, CompressionMode.Decompress, true))
                {
                    // First pass only counts the decompressed length, because GZipStream cannot
                    // report it; a read may return fewer than 4 bytes before the end, so the loop
                    // stops only at a read that returns none.
                    do
                    {
                        count = sizingStream.Read(buffer, 0, 4);
                        size += count;
                    }
                    while (count > 0);
                }
                // Rewinds so the second pass decompresses from the first byte into a buffer of the
                // counted size.
                compressedStream.Position = 0L;
                dst = new byte[size];
                using (GZipStream gzipStream = new GZipStream(compressedStream, CompressionMode.Decompress))
                {
                    // A single Read call may return fewer than size bytes, so it reads until dst is full.
                    int read = 0;
                    while (read < size && (count = gzipStream.Read(dst, read, size - read)) > 0)
                    {
                        read += count;
                    }
                }
                // "Bar.gz.dll" becomes "Bar.dll", matching the resolve key.
                name = name.Replace(".gz.dll", ".dll");
            }
            else
            {
                dst = new byte[compressedStream.Length];
                compressedStream.Read(dst, 0, dst.Length);
            }
            compressedStream.Dispose();
            // Dictionary.Add throws if two sources reduce to the same file name.
            Assemblies.Add(name, Assembly.Load(dst));
        }

        private static void GetAssemblies()
        {
            List<string> dlls = executingAssembly.GetManifestResourceNames().Where((n) =>
            {
                return n.EndsWith(".dll");
            }).ToList();

            // Disk files are appended after the embedded resources and so are loaded after them.
            dlls.AddRange(Directory.GetFiles(Path.GetDirectoryName(executingAssembly.Location), "Telerik.*.gz.dll"));
            foreach (string dll in dlls)
            {
                AddAssembly(dll);
            }
        }


        [STAThread]
        public static void Main(string[] args)
        {
            GetAssemblies();
            AppDomain.CurrentDomain.AssemblyResolve += (object s, ResolveEventArgs e) =>
            {
                string key = new AssemblyName(e.Name).Name + ".dll";
                if (Assemblies.ContainsKey(key))
                {
                    return Assemblies[key];
                }
                return null;
            };


            App app = new App();
            app.InitializeComponent();
            app.Run();
        }
    }
}
