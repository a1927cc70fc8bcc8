/*
 * Marks a client folder as awaiting a clean install by writing a marker file into its
 * .updater-cache subfolder, lets callers test for that mark, and deletes it when the install ends.
 * Begin accepts only a folder that holds the running updater and at most that cache folder.
 * IsPending checks the marker's bytes against text derived from the folder's upper-cased full
 * path, and Complete deletes the marker only after that check passes. Reparse points on the
 * folder, its ancestors, the cache and the marker are refused, so these paths cannot lead
 * elsewhere.
 */
using System;
using System.IO;
using System.Text;

namespace UpdaterCore
{
    public static class CleanClientInstall
    {
        internal const string MarkerName = "clean-client-install.pending";
        private const string Header = "CalsaRixUpdater-CleanClientInstall-v1\n";

        public static void Begin(string root, string updaterPath)
        {
            root = NormalizeRoot(root);
            RequireDirectory(root);
            string updater = Path.GetFullPath(updaterPath);
            // The updater's folder, normalized the same way, must equal root:
            // C:\Games\Client\Updater.exe matches root C:\Games\Client\, but a copy one level
            // deeper does not.
            if (!String.Equals(NormalizeRoot(Path.GetDirectoryName(updater)), root, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Чистый клиент устанавливается в папку, где находится запущенный апдейтер.");
            }
            FileAttributes attributes;
            if (!TryAttributes(updater, out attributes) || (attributes & FileAttributes.Directory) != 0)
            {
                throw new FileNotFoundException("Не найден файл запущенного апдейтера.", updater);
            }
            RejectLink(updater, attributes);

            // Returning early when a valid marker exists lets a restarted updater carry on, since
            // the cache it made earlier would fail the emptiness scan; a marker for another folder
            // makes IsPending throw.
            if (IsPending(root)) { return; }

            string cache = Path.Combine(root, ".updater-cache");
            // Each entry is root plus a name, so it compares directly with the full updater and
            // cache paths; a link throws before the name is checked.
            foreach (string entry in Directory.EnumerateFileSystemEntries(root))
            {
                attributes = File.GetAttributes(entry);
                RejectLink(entry, attributes);
                bool isUpdater = String.Equals(entry, updater, StringComparison.OrdinalIgnoreCase) && (attributes & FileAttributes.Directory) == 0;
                bool isOwnCache = String.Equals(entry, cache, StringComparison.OrdinalIgnoreCase) && (attributes & FileAttributes.Directory) != 0;
                if (!isUpdater && !isOwnCache)
                {
                    throw new InvalidOperationException("Для установки чистого клиента положите Updater.exe в пустую папку. В текущей папке уже есть другие файлы или папки: " + Path.GetFileName(entry) + ".");
                }
            }
            Directory.CreateDirectory(cache);
            RequireDirectory(cache);
            string marker = Path.Combine(cache, MarkerName);
            // The marker is written under a random temporary name and then moved, so a
            // half-written marker never appears under its final name.
            string temporary = Path.Combine(cache, ".clean-client-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(ExpectedMarker(root));
                using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }
                RequireDirectory(cache);
                try
                {
                    File.Move(temporary, marker);
                }
                catch (IOException)
                {
                    // The move can fail because the marker already exists; that is accepted only
                    // when the existing marker validates for this root.
                    if (!IsPending(root)) { throw; }
                }
            }
            finally
            {
                RequireDirectory(cache);
                // After a successful move the temporary file is gone; otherwise it is deleted
                // here, unless it has turned into a link.
                if (TryAttributes(temporary, out attributes))
                {
                    RejectLink(temporary, attributes);
                    File.Delete(temporary);
                }
            }
        }

        public static bool IsPending(string root)
        {
            root = NormalizeRoot(root);
            RejectReparseAncestors(root);
            FileAttributes attributes;
            if (!TryAttributes(root, out attributes)) { return false; }
            if ((attributes & FileAttributes.Directory) == 0) { throw new IOException("Путь клиента должен быть папкой."); }
            string cache = Path.Combine(root, ".updater-cache");
            // A missing root, cache or marker means no pending install, but anything present of
            // the wrong kind throws instead of returning false.
            if (!TryAttributes(cache, out attributes)) { return false; }
            RequireDirectory(cache);
            string marker = Path.Combine(cache, MarkerName);
            if (!TryAttributes(marker, out attributes)) { return false; }
            RejectLink(marker, attributes);
            if ((attributes & FileAttributes.Directory) != 0) { throw InvalidMarker(); }
            using (FileStream stream = new FileStream(marker, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                byte[] expected = Encoding.UTF8.GetBytes(ExpectedMarker(root));
                // Length is compared first, so the loop never reads past the end; ReadByte returns
                // -1 there, which never equals a byte value.
                if (stream.Length != expected.Length) { throw InvalidMarker(); }
                for (int i = 0; i < expected.Length; i++)
                {
                    if (stream.ReadByte() != expected[i]) { throw InvalidMarker(); }
                }
            }
            return true;
        }

        public static void Complete(string root)
        {
            root = NormalizeRoot(root);
            // Only a marker that validates for this root is deleted; a corrupt one makes IsPending
            // throw and stays in place.
            if (!IsPending(root)) { return; }
            string cache = Path.Combine(root, ".updater-cache");
            RequireDirectory(cache);
            string marker = Path.Combine(cache, MarkerName);
            RejectLink(marker, File.GetAttributes(marker));
            File.Delete(marker);
        }

        private static string ExpectedMarker(string root)
        {
            // Binds the marker to the folder: root C:\Games\Client\ gives the header, then Base64
            // of the UTF-8 bytes of C:\GAMES\CLIENT\, then a newline, so moving or renaming the
            // folder invalidates the marker.
            return Header + Convert.ToBase64String(Encoding.UTF8.GetBytes(root.ToUpperInvariant())) + "\n";
        }

        private static string NormalizeRoot(string path)
        {
            if (String.IsNullOrWhiteSpace(path)) { throw new ArgumentException("Не указана папка клиента.", "path"); }
            // Trailing separators are trimmed and one is added back, so C:\Games\Client and
            // C:\Games\Client\\ both give C:\Games\Client\, and a drive root stays C:\.
            return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        }

        private static bool TryAttributes(string path, out FileAttributes attributes)
        {
            // Only a missing file or directory maps to false; access errors and other failures
            // still propagate.
            try { attributes = File.GetAttributes(path); return true; }
            catch (FileNotFoundException) { attributes = 0; return false; }
            catch (DirectoryNotFoundException) { attributes = 0; return false; }
        }

        private static void RequireDirectory(string path)
        {
            RejectReparseAncestors(path);
            if ((File.GetAttributes(path) & FileAttributes.Directory) == 0) { throw new IOException("Ожидалась обычная папка: " + path); }
        }

        private static void RejectReparseAncestors(string path)
        {
            // Walks from the path up to its drive root, skipping components that do not exist yet.
            for (DirectoryInfo current = new DirectoryInfo(Path.GetFullPath(path)); current != null; current = current.Parent)
            {
                FileAttributes attributes;
                if (TryAttributes(current.FullName, out attributes)) { RejectLink(current.FullName, attributes); }
            }
        }

        private static void RejectLink(string path, FileAttributes attributes)
        {
            if ((attributes & FileAttributes.ReparsePoint) != 0) { throw new IOException("Для чистого клиента используйте обычную папку без ссылок и точек соединения: " + path); }
        }

        private static InvalidDataException InvalidMarker()
        {
            return new InvalidDataException("Запись незавершённой установки чистого клиента повреждена или относится к другой папке. Положите апдейтер в новую пустую папку.");
        }
    }
}
