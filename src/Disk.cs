/*
 * Keeps the app's saved state in one folder, encrypted with Windows DPAPI for the current user: a
 * single connection record stored as JSON, and one journal snapshot per device named by the
 * device's GUID. Every write goes through Save, which encrypts the bytes and writes them to a
 * uniquely named temporary file before swapping it in. Every read goes through Decrypt, which
 * checks the file size first.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace MaestroPressure
{
    public sealed class Disk
    {
        public readonly string Folder;
        private readonly string connectionFile;
        /// <summary>
        /// Creates the folder if it is absent, so later reads and writes in it need no existence
        /// check.
        /// </summary>
        public Disk(string path)
        {
            Folder = path;
            Directory.CreateDirectory(path);
            connectionFile = Path.Combine(path, "connection.bin");
        }
        internal static JavaScriptSerializer Serializer()
        {
            // Each call returns a new serializer with raised JSON length and nesting limits, used
            // both for loading and for saving the connection.
            return new JavaScriptSerializer { MaxJsonLength = 12582912, RecursionLimit = 48 };
        }
        private static byte[] Decrypt(string path)
        {
            FileInfo file = new FileInfo(path);
            // An oversized file is rejected before any of it is read into memory.
            if (file.Length > 12591104)
                throw new IOException("Размер сохранённой копии недопустим.");
            // With CurrentUser scope, only the Windows user who saved the file can unprotect it;
            // for anyone else Unprotect throws CryptographicException.
            return ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
        }
        private static void Save(string path, byte[] bytes)
        {
            byte[] protectedBytes = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
            // The random suffix keeps two saves from sharing a staging file, and CreateNew fails
            // rather than overwriting an existing one.
            string staged = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (FileStream output = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    output.Write(protectedBytes, 0, protectedBytes.Length);
                    // Flush(true) forces the bytes to disk before the swap, so the target never
                    // points at a half-written file.
                    output.Flush(true);
                }
                // Replace needs an existing destination, so Move handles the first save.
                if (File.Exists(path)) File.Replace(staged, path, null);
                else File.Move(staged, path);
            }
            finally
            {
                // Removes the staged file if any step failed; after a successful Replace or Move
                // it no longer exists.
                if (File.Exists(staged)) File.Delete(staged);
            }
        }
        public Connection LoadConnection()
        {
            // A missing file yields a default Connection rather than null.
            if (!File.Exists(connectionFile)) return new Connection();
            return Serializer().Deserialize<Connection>(System.Text.Encoding.UTF8.GetString(Decrypt(connectionFile)));
        }
        public void SaveConnection(Connection connection)
        {
            Save(connectionFile, System.Text.Encoding.UTF8.GetBytes(Serializer().Serialize(connection)));
        }
        private string SnapshotFile(string id)
        {
            // Guid.Parse throws on a malformed id, and the N format maps differently formatted
            // spellings of one GUID to the same file.
            return Path.Combine(Folder, Guid.Parse(id).ToString("N") + ".bin");
        }
        public Journal LoadJournal(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            string path = SnapshotFile(id);
            // Returns null both for an empty id and for a device that has no snapshot yet.
            return File.Exists(path) ? Journal.Parse(Decrypt(path)) : null;
        }
        public void SaveJournal(Journal journal, byte[] bytes)
        {
            // The bytes are stored as given; the journal only supplies the device id for the file
            // name.
            Save(SnapshotFile(journal.device), bytes);
        }
    }
}
