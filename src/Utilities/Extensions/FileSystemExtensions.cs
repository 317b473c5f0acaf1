/*
 * Path helpers written as string extensions: they delete or recreate files and folders, test
 * whether a folder is empty, copy a folder tree and compare a file's MD5 with a hex checksum.
 * RecreateDirectory builds on DeleteDirectory, and CopyFolder calls itself for each subfolder.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace Briteza.Phoenix.Updater.Utilities.Extensions
{
    internal static class FileSystemExtensions
    {
        /// <summary>
        /// Answers whether the file is gone afterwards.
        /// </summary>
        public static bool DeleteFile(this string path)
        {
            File.Delete(path);
            // File.Delete raises no error for a file that is not there, so such a path also
            // answers true.
            return !File.Exists(path);
        }

        /// <summary>
        /// Answers whether the folder is there afterwards, false rather than an exception.
        /// </summary>
        public static bool CreateDirectory(this string path)
        {
            try
            {
                Directory.CreateDirectory(path);
                return true;
            }
            catch (Exception)
            {
                // Any failure, such as a null or malformed path or missing rights, becomes false.
                return false;
            }
        }

        public static void DeleteDirectory(this string path)
        {
            if (Directory.Exists(path))
            {
                // The true argument deletes the folder's contents as well.
                Directory.Delete(path, true);
            }
        }

        public static void RecreateDirectory(this string path)
        {
            path.DeleteDirectory();
            // Leaves an empty folder whether or not one existed before.
            Directory.CreateDirectory(path);
        }

        /// <summary>
        /// A folder that does not exist counts as empty, and Any stops at the first entry it finds.
        /// </summary>
        public static bool IsDirectoryEmpty(this string path) => !Directory.Exists(path) || !Directory.EnumerateFileSystemEntries(path).Any();

        public static void CopyFolder(this string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from))
            {
                // Overwriting lets a copy over an earlier copy refresh it; destination files that
                // have no source file stay in place.
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
            }

            foreach (var folder in Directory.GetDirectories(from))
            {
                folder.CopyFolder(Path.Combine(to, Path.GetFileName(folder)));
            }
        }

        public static bool CheckMd5(this string path, string checksum)
        {
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(path))
            {
                // BitConverter gives uppercase pairs joined by dashes, e.g. bytes A1 0F give
                // "A1-0F" and then "A10F".
                var hash = BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", string.Empty);
                // Case is ignored, so a lowercase checksum matches the uppercase hash.
                return hash.Equals(checksum, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
