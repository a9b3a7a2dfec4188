using System;
using System.IO;
using System.Linq;

namespace OblaRo.CustomerDisplay
{
    internal static class SeikoRuntime
    {
        /// <summary>
        /// The folder that holds the display maker's runtime, with its "SDK" and "POS for .NET"
        /// subfolders. A "Seiko" folder beside the helper comes first, then any folder up to two
        /// levels below Program Files that carries SDK\SPSWL_Cls.dll. When none does, the folder
        /// beside the helper is returned, so the component checks report the SDK as missing.
        /// </summary>
        internal static string SeikoRuntimeDirectory()
        {
            string local = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Seiko");
            return new[] { local }.Concat(Installed()).FirstOrDefault(Holds) ?? local;
        }

        static bool Holds(string folder)
        {
            return File.Exists(Path.Combine(folder, "SDK", "SPSWL_Cls.dll"));
        }

        static string[] Installed()
        {
            string[] roots = new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) }
                .Where(root => !string.IsNullOrEmpty(root) && Directory.Exists(root)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            try
            {
                string[] first = roots.SelectMany(root => Directory.GetDirectories(root)).ToArray();
                return first.Concat(first.SelectMany(folder => { try { return Directory.GetDirectories(folder); } catch (UnauthorizedAccessException) { return new string[0]; } })).ToArray();
            }
            catch (UnauthorizedAccessException) { return new string[0]; }
        }
    }
}
