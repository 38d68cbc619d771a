// Stand-in for the platform's archive (AlneDex.Archive.Client), a server that is not served here:
// each stored file is kept in a folder of its own, named by its new id, under ArchiveDirectory.
using System;
using System.Configuration;
using System.IO;
using System.Linq;

namespace AlneDex.Archive.Client
{
    public class ClientArchive
    {
        /// <summary>
        /// Keeps the bytes as a temporary file of the user and company, and returns its new id.
        /// </summary>
        public string StoreTempFileFromByteArr(string fileName, byte[] bytes, string userCode, string companyCode)
        {
            string id = Guid.NewGuid().ToString("N");
            string folder = Path.Combine(ConfigurationManager.AppSettings["ArchiveDirectory"], id);
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, fileName), bytes);
            return id;
        }

        /// <summary>
        /// The path of the file stored under that id.
        /// </summary>
        internal static string PathOf(string id)
        {
            return Directory.GetFiles(Path.Combine(ConfigurationManager.AppSettings["ArchiveDirectory"], id)).Single();
        }
    }
}
