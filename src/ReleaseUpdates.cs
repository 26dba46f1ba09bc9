/*
 * Updates the app across two processes. Stage runs in the installed executable: it reads the
 * offered version from a JSON manifest, downloads a newer program and its signature, and checks
 * the RSA SHA-256 signature against an embedded public key. It then writes both files next to the
 * app under a fixed staging name. ApplyAfterExit starts that staged copy with the current process
 * id. In the copy, Apply waits for that process to exit, takes the named mutex, verifies the
 * signature and version again, and then replaces the main executable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace MaestroPressure
{
    internal static class ReleaseUpdates
    {
        /// <summary>
        /// Base prefixed to every path passed to Fetch.
        /// </summary>
        internal const string Site = "https://updates.example";
        /// <summary>
        /// Apply holds this named mutex while it replaces the executable, so the swap waits until
        /// any other holder releases it.
        /// </summary>
        internal const string InstanceName = @"Local\MaestroPressure-1";
        private const string AppName = "MaestroPressure.exe";
        /// <summary>
        /// Apply refuses to run under any other file name, and Stage refuses to run under this one.
        /// </summary>
        private const string UpdateName = ".pressure-update.exe";
        private const string KeyModulus = "rAax/GUnWhqrQVp2JDzIZE8k3/YBkUp89qCciVmYjXkDTD451QwBVlT9L5mvhX9qVPPWVR9lQWQIfqLVWNaJqmCkTl/T8xEFlZd3Lf1kdrrMyHKqLZXGB3XmQGTCvbbOU/vMXXCS7Qc100GJpgGqiqLBc+sYNBE24KLUd3yx4H93Ks5xblwwKl/UeYIsK/cooLos3EuZlhp0bXlszQMot51C6C9nRgMQ60IB8RA2vq7m33IObmZNz/fsQe/NJ0CESAb1eyDmz6hcmnpAH7ZoP9eEsuzZG2F71DdVlyxqkmYwAtjbdpk5b/y8Klux+OLBtkfpBnsvpGbefV5lkpDiDVLASclmbJKbP4BLc28DW/v/G9dU2ylXtft+gJd4MXtYgnptcuQYpHXebeCQc1sYUIXqM43UvBoUrN7uhC1YBpyI5FPubS1D5O4+KI+tYewwgZrxhr3MNpoh7zrGt+e6WyCLvc+AGKBJtYFllOIbB+BEyT4YTyET/OpUj+LCzhlf";
        private static byte[] Fetch(string path, int limit)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Site + path);
            // Redirects are not followed; a 3xx response is returned as is and then fails the OK
            // check below.
            request.AllowAutoRedirect = false;
            request.Timeout = 8000;
            request.ReadWriteTimeout = 8000;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream source = response.GetResponseStream())
            using (MemoryStream output = new MemoryStream())
            {
                // ContentLength is -1 when the server sends no length, so this header check cannot
                // enforce the limit alone; the loop below counts bytes as they arrive.
                if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > limit)
                    throw new IOException("Недопустимый ответ сервера обновлений.");
                byte[] block = new byte[8192];
                int n;
                while ((n = source.Read(block, 0, block.Length)) > 0)
                {
                    // With limit 4096, a body of exactly 4096 bytes passes, but one more byte
                    // throws before it is buffered.
                    if (output.Length + n > limit) throw new IOException("Слишком большой файл обновления.");
                    output.Write(block, 0, n);
                }
                return output.ToArray();
            }
        }
        private static bool Verify(byte[] program, byte[] signature)
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters(24)))
            {
                // Keeps the imported key out of the persistent key container, so nothing remains
                // after disposal.
                rsa.PersistKeyInCsp = false;
                // Only the public modulus and exponent 65537 are imported, so this instance can
                // verify but cannot sign.
                RSAParameters parameters = new RSAParameters
                {
                    Modulus = Convert.FromBase64String(KeyModulus),
                    Exponent = new byte[] { 1, 0, 1 }
                };
                rsa.ImportParameters(parameters);
                // Hashes the program with SHA-256 and checks a PKCS#1 v1.5 signature; a mismatch
                // returns false rather than throwing.
                return rsa.VerifyData(program, CryptoConfig.MapNameToOID("SHA256"), signature);
            }
        }
        internal static string Stage()
        {
            string current = Assembly.GetExecutingAssembly().Location;
            // Returns null, as when no update exists, when running as the staged copy or under any
            // other file name.
            if (!string.Equals(Path.GetFileName(current), AppName, StringComparison.OrdinalIgnoreCase)) return null;
            Dictionary<string, object> release = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(Fetch("/updates/latest.json", 4096)));
            object windows;
            Version offered;
            if (release == null || !release.TryGetValue("windows", out windows) || !Version.TryParse(windows as string, out offered) || offered <= Assembly.GetExecutingAssembly().GetName().Version) return null;
            // Version.ToString keeps the offered value's component count, so the manifest text
            // picks the download file names.
            string basePath = "/updates/windows-" + offered;
            byte[] program = Fetch(basePath + ".exe", 4 * 1024 * 1024);
            byte[] signature = Fetch(basePath + ".sig", 1024);
            // The signature is checked before anything is written to disk.
            if (!Verify(program, signature)) throw new CryptographicException("Подпись обновления не совпала.");
            string staged = Path.Combine(Path.GetDirectoryName(current), UpdateName);
            File.WriteAllBytes(staged, program);
            // The downloaded file's embedded version must equal the advertised one, so a correctly
            // signed program carrying a different version is rejected.
            if (new Version(FileVersionInfo.GetVersionInfo(staged).FileVersion) != offered) throw new IOException("Версия файла не совпала с заявленной.");
            // The signature is kept beside the program because Apply verifies it again from disk.
            File.WriteAllBytes(staged + ".sig", signature);
            return staged;
        }
        internal static void ApplyAfterExit(string staged)
        {
            if (staged == null) return;
            // Passes this process's id so the applier can wait for it to exit; the Process object
            // is disposed at once, without waiting.
            using (Process applier = Process.Start(new ProcessStartInfo(staged, "--apply-update " + Process.GetCurrentProcess().Id) { UseShellExecute = false, CreateNoWindow = true })) { }
        }
        internal static int Apply(int parentId)
        {
            string current = Assembly.GetExecutingAssembly().Location;
            // Returns 1 unless running as the staged copy; 0 is returned only after a successful
            // replacement.
            if (!string.Equals(Path.GetFileName(current), UpdateName, StringComparison.OrdinalIgnoreCase)) return 1;
            string target = Path.Combine(Path.GetDirectoryName(current), AppName);
            // The program is copied here and Replace consumes that copy, leaving the running
            // executable's own file in place.
            string temp = current + ".pending";
            // Waits up to 10 seconds for the launching process; ArgumentException means it has
            // already exited, so applying goes on.
            try { using (Process parent = Process.GetProcessById(parentId)) { if (!parent.WaitForExit(10000)) return 1; } } catch (ArgumentException) { }
            using (Mutex instance = new Mutex(false, InstanceName))
            {
                bool acquired;
                // When a mutex was abandoned, this thread still owns it once the exception is
                // thrown, so that case counts as acquired.
                try { acquired = instance.WaitOne(TimeSpan.FromSeconds(15)); } catch (AbandonedMutexException) { acquired = true; }
                if (!acquired) return 1;
                try
                {
                    byte[] program = File.ReadAllBytes(current);
                    // Checks the files as they are on disk now, and refuses unless this copy's
                    // version is strictly newer than the installed target's.
                    if (!Verify(program, File.ReadAllBytes(current + ".sig")) || Assembly.GetExecutingAssembly().GetName().Version <= new Version(FileVersionInfo.GetVersionInfo(target).FileVersion)) return 1;
                    File.WriteAllBytes(temp, program);
                    // Replace swaps the target in one step, so the main executable is either the
                    // old one or the new one.
                    File.Replace(temp, target, null);
                    return 0;
                }
                catch (Exception) { return 1; }
                finally { instance.ReleaseMutex(); }
            }
        }
    }
}
