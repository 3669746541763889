using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace FenreNix.Utilities
{
    public static class ZipUtility
    {
        /// <summary>
        /// Writes each file into a new zip under its own name. Files are opened shared for read and
        /// write, so the log that is still open for writing can be copied.
        /// </summary>
        public static void CreateArchive(string zipPath, IEnumerable<string> files)
        {
            using (var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                foreach (var file in files)
                {
                    using (var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var target = archive.CreateEntry(Path.GetFileName(file)).Open())
                    {
                        source.CopyTo(target);
                    }
                }
            }
        }
    }
}
