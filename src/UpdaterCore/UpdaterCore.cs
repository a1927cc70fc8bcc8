/*
 * Builds, validates, reads and writes a JSON patch manifest that lists relative file paths with
 * sizes and SHA-256 hashes, plus optional compressed-download data in format 2.
 * ManifestBuilder.Build scans a source folder, hashes every file and checks that nothing changed
 * meanwhile, then returns a format-1 manifest. ManifestCodec.Write validates that manifest and
 * stores it through a temporary file, while Read caps the input size, deserializes it and runs the
 * same Validate. Both sides share the project list, the size and count limits, the relative-path
 * rules and the protected root names, and both refuse reparse points.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading;

namespace UpdaterCore
{
    [DataContract]
    public sealed class PatchManifest
    {
        /// <summary>
        /// Every IsRequired member must appear in the JSON, or DataContractJsonSerializer throws
        /// SerializationException, which Read turns into InvalidDataException.
        /// </summary>
        [DataMember(Name="format", Order=0, IsRequired=true)] public int Format { get; set; }
        [DataMember(Name="project", Order=1, IsRequired=true)] public string Project { get; set; }
        [DataMember(Name="version", Order=2, IsRequired=true)] public string Version { get; set; }
        [DataMember(Name="createdUtc", Order=3, IsRequired=true)] public string CreatedUtc { get; set; }
        [DataMember(Name="launch", Order=4, IsRequired=true)] public string Launch { get; set; }
        [DataMember(Name="files", Order=5, IsRequired=true)] public List<PatchFile> Files { get; set; }
    }

    [DataContract]
    public sealed class PatchFile
    {
        [DataMember(Name="path", Order=0, IsRequired=true)] public string Path { get; set; }
        [DataMember(Name="size", Order=1, IsRequired=true)] public long Size { get; set; }
        [DataMember(Name="sha256", Order=2, IsRequired=true)] public string Sha256 { get; set; }
        private string encoding;
        private string downloadPath;
        private long? downloadSize;
        private string downloadSha256;
        /// <summary>
        /// Set by any of the four transport setters, even when null is assigned, so a format-1
        /// entry carrying any of those keys is rejected by Validate. It has no DataMember
        /// attribute, so it is never serialized.
        /// </summary>
        internal bool TransportMetadataPresent;

        /// <summary>
        /// EmitDefaultValue=false drops null transport members on write, so format-1 manifests
        /// built by ManifestBuilder contain none of these keys.
        /// </summary>
        [DataMember(Name="encoding", Order=3, EmitDefaultValue=false)]
        public string Encoding
        {
            get { return encoding; }
            set { encoding = value; TransportMetadataPresent = true; }
        }

        [DataMember(Name="downloadPath", Order=4, EmitDefaultValue=false)]
        public string DownloadPath
        {
            get { return downloadPath; }
            set { downloadPath = value; TransportMetadataPresent = true; }
        }

        [DataMember(Name="downloadSize", Order=5, EmitDefaultValue=false)]
        public long? DownloadSize
        {
            get { return downloadSize; }
            set { downloadSize = value; TransportMetadataPresent = true; }
        }

        [DataMember(Name="downloadSha256", Order=6, EmitDefaultValue=false)]
        public string DownloadSha256
        {
            get { return downloadSha256; }
            set { downloadSha256 = value; TransportMetadataPresent = true; }
        }
    }

    public static class ManifestCodec
    {
        /// <summary>
        /// Matched with ordinal comparison, so project names are case-sensitive.
        /// </summary>
        public static readonly string[] Projects = { "fires", "frozen", "real", "marvel", "deathgame", "client" };
        public const int MaximumFiles = 100000;
        /// <summary>
        /// Limits in binary units: 32 MiB per manifest, 50 GiB per file, 1 TiB total; the file and
        /// total limits also apply to download sizes.
        /// </summary>
        public const int MaximumManifestBytes = 32 * 1024 * 1024;
        public const long MaximumFileBytes = 50L * 1024 * 1024 * 1024;
        public const long MaximumTotalBytes = 1024L * 1024 * 1024 * 1024;

        public static PatchManifest Read(Stream input)
        {
            if (input == null) throw new ArgumentNullException("input");
            using (MemoryStream ms = new MemoryStream())
            {
                byte[] b=new byte[65536]; int r;
                // The limit is checked before each chunk is copied, so exactly 32 MiB is accepted
                // and one byte more throws.
                while ((r=input.Read(b,0,b.Length))!=0){if(ms.Length+r>MaximumManifestBytes)throw Invalid("Манифест превышает 32 МБ.");ms.Write(b,0,r);}
                ms.Position=0;
                PatchManifest m;
                // Only format errors are wrapped; I/O errors from the stream propagate unchanged.
                try { m=(PatchManifest)Serializer().ReadObject(ms); }
                catch(Exception e) when(e is SerializationException||e is System.Xml.XmlException||e is InvalidCastException){throw new InvalidDataException("Не удалось прочитать manifest.json: неверный формат JSON.",e);}
                // Validate also rejects a null result, as produced by a JSON body of null.
                Validate(m); return m;
            }
        }

        public static void Validate(PatchManifest manifest)
        {
            if (manifest==null || (manifest.Format != 1 && manifest.Format != 2)) throw Invalid("Поддерживаются форматы манифеста 1 и 2. Для нового формата обновите Updater.exe.");
            if (!Projects.Contains(manifest.Project, StringComparer.Ordinal)) throw Invalid("Неизвестный проект в манифесте.");
            if (string.IsNullOrWhiteSpace(manifest.Version)||manifest.Version.Length>100||manifest.Version.Any(Char.IsControl)) throw Invalid("Некорректная версия патча.");
            // The parsed date is only checked and then discarded; CreatedUtc keeps its original
            // text.
            DateTimeOffset created; if(manifest.CreatedUtc==null||manifest.CreatedUtc.Length>40||!DateTimeOffset.TryParse(manifest.CreatedUtc,CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out created)) throw Invalid("Некорректная дата createdUtc.");
            ValidateRelativePath(manifest.Launch);
            if(manifest.Files==null||manifest.Files.Count==0||manifest.Files.Count>MaximumFiles) throw Invalid("В манифесте должно быть от 1 до 100 000 файлов.");
            // Paths compare case-insensitively, so "A.txt" and "a.txt" count as duplicates;
            // download paths are keyed ordinally because several files may share one payload.
            HashSet<string> paths=new HashSet<string>(StringComparer.OrdinalIgnoreCase); long total=0,downloadTotalBytes=0; var downloads=new Dictionary<string,PatchFile>(StringComparer.Ordinal);
            foreach(PatchFile f in manifest.Files)
            {
                if (f == null) throw Invalid("Пустая запись файла в манифесте.");
                ValidateRelativePath(f.Path); if(!paths.Add(f.Path)) throw Invalid("Повторяющийся путь: "+f.Path);
                // Each size is at most 50 GiB and there are at most 100,000 files, so total stays
                // below about 5.4e15 and cannot overflow a long.
                if(f.Size<0||f.Size>MaximumFileBytes) throw Invalid("Недопустимый размер файла: "+f.Path); total+=f.Size;
                if(total>MaximumTotalBytes) throw Invalid("Общий размер патча превышает 1 ТБ.");
                // Either hex case is accepted here, while the download hash must be lowercase
                // because it becomes part of the download path compared exactly below.
                if(f.Sha256==null||f.Sha256.Length!=64||f.Sha256.Any(c=>!Uri.IsHexDigit(c))) throw Invalid("Некорректный SHA-256: "+f.Path);
                // Format 1 ends its per-file checks here and must carry no transport data.
                if (manifest.Format==1){if(f.TransportMetadataPresent)throw Invalid("Сведения о сжатии требуют format: 2.");continue;}
                if(f.Encoding!="7z"&&f.Encoding!="identity")throw Invalid("Неизвестный способ сжатия: "+f.Path);
                // An identity download of 0 bytes is valid for an empty file, but a 7z archive can
                // never be empty.
                if(!f.DownloadSize.HasValue||f.DownloadSize.Value<0||f.DownloadSize.Value>MaximumFileBytes||(f.Encoding=="7z"&&f.DownloadSize.Value==0))throw Invalid("Некорректный размер загрузки: "+f.Path);
                if(f.DownloadSha256==null||f.DownloadSha256.Length!=64||f.DownloadSha256.Any(c=>!((c>='0'&&c<='9')||(c>='a'&&c<='f'))))throw Invalid("Некорректный SHA-256 загрузки: "+f.Path);
                // The download path is derived from the download hash: encoding "7z" with hash h
                // must use "payload/h.7z", and identity must use "payload/h.bin".
                string expected="payload/"+f.DownloadSha256+(f.Encoding=="7z"?".7z":".bin"); if(f.DownloadPath!=expected)throw Invalid("Недопустимый путь загрузки: "+f.Path);
                // With identity the downloaded bytes are the file itself, so size and hash must
                // equal the final ones; case is ignored because Sha256 may be uppercase.
                if(f.Encoding=="identity"&&(f.DownloadSize.Value!=f.Size||!String.Equals(f.DownloadSha256,f.Sha256,StringComparison.OrdinalIgnoreCase)))throw Invalid("Размер или SHA-256 несжатого файла не совпадает: "+f.Path);
                downloadTotalBytes+=f.DownloadSize.Value; if(downloadTotalBytes>MaximumTotalBytes)throw Invalid("Общий размер загрузки превышает 1 ТБ.");
                // Entries that share a payload must agree on encoding, download size, final size
                // and final hash, since one download has to produce identical files.
                PatchFile existing; if(downloads.TryGetValue(f.DownloadPath,out existing)){if(existing.Encoding!=f.Encoding||existing.DownloadSize!=f.DownloadSize||existing.Size!=f.Size||!String.Equals(existing.Sha256,f.Sha256,StringComparison.OrdinalIgnoreCase))throw Invalid("Один архив описан несовместимыми параметрами: "+f.DownloadPath);}else downloads.Add(f.DownloadPath,f);
            }
            // For each path, every prefix ending before a '/' is looked up; with "bin" and
            // "bin/x.dll" both present, prefix "bin" matches and the manifest is rejected.
            foreach(string p in paths){int i=p.IndexOf('/');while(i>=0){if(paths.Contains(p.Substring(0,i)))throw Invalid("Файл конфликтует с папкой: "+p);i=p.IndexOf('/',i+1);}}
            // The lookup uses the case-insensitive set, so Launch may differ in case from the
            // listed path.
            if(!paths.Contains(manifest.Launch)) throw Invalid("Файл запуска отсутствует в патче: "+manifest.Launch);
        }

        public static void ValidateRelativePath(string path)
        {
            // Paths use '/' only and are at most 240 characters; a backslash anywhere is rejected.
            if(String.IsNullOrEmpty(path)||path.Length>240||path.IndexOf('\\')>=0) throw Invalid("Недопустимый относительный путь: "+path);
            string[] parts=path.Split('/');
            foreach(string part in parts)
            {
                // Empty segments also catch leading, trailing or doubled slashes such as "/a" or
                // "a//b".
                if(part.Length==0||part=="."||part==".."||part.EndsWith(".",StringComparison.Ordinal)||part.EndsWith(" ",StringComparison.Ordinal)) throw Invalid("Недопустимый путь: "+path);
                if(part.Any(c=>Char.IsControl(c)||"<>:\"|?*".IndexOf(c)>=0)) throw Invalid("Недопустимые символы в пути: "+path);
                // Only the text before the first dot is tested, so "nul.txt" and "con.tar.gz" are
                // rejected too; trailing spaces are trimmed, so "CON .txt" also matches.
                string stem=part.Split('.')[0];
                string device=stem.TrimEnd(' ').ToUpperInvariant();
                // COM and LPT count only with one trailing character from digits 1–9 or
                // superscript one to three; "COM0" and "COM10" pass.
                if(device=="CON"||device=="PRN"||device=="AUX"||device=="NUL"||device=="CLOCK$"||device=="CONIN$"||device=="CONOUT$"||((device.StartsWith("COM",StringComparison.Ordinal)||device.StartsWith("LPT",StringComparison.Ordinal))&&device.Length==4&&"123456789¹²³".IndexOf(device[3])>=0)) throw Invalid("Зарезервированное Windows имя: "+path);
            }
            // Only the first segment is checked, so "data/manifest.json" is allowed but
            // "manifest.json" or "Updater.exe/x" at the root is not.
            if(IsProtectedRootName(parts[0])) throw Invalid("Путь занят самим апдейтером: "+path);
        }

        public static bool IsProtectedRootName(string name)
        {
            return String.Equals(name,"Updater.exe",StringComparison.OrdinalIgnoreCase)||
                   String.Equals(name,"PatchBuilder.exe",StringComparison.OrdinalIgnoreCase)||
                   String.Equals(name,"manifest.json",StringComparison.OrdinalIgnoreCase)||
                   String.Equals(name,".updater-cache",StringComparison.OrdinalIgnoreCase);
        }

        public static void Write(string outputPath,PatchManifest manifest)
        {
            Validate(manifest);
            // Walks up to the nearest existing ancestor and checks it for links before
            // CreateDirectory can create folders through a junction. With no existing ancestor it
            // throws.
            string full=Path.GetFullPath(outputPath),parent=Path.GetDirectoryName(full); string existing=parent;
            while(!Directory.Exists(existing)){existing=Path.GetDirectoryName(existing); if(String.IsNullOrEmpty(existing))throw new DirectoryNotFoundException("Папка для манифеста не найдена: "+full);} RejectReparseAncestors(existing);
            // The chain is checked again after CreateDirectory, and an existing manifest that is a
            // link is refused so the replace cannot write through it.
            Directory.CreateDirectory(parent); RejectReparseAncestors(parent); if(File.Exists(full)&&(File.GetAttributes(full)&FileAttributes.ReparsePoint)!=0)throw Invalid("Манифест не может быть ссылкой.");
            // The temporary file sits in the target folder, so Move and Replace stay on one
            // volume; its root-level ".patchbuilder-*.tmp" name is what Scan skips.
            string temp=Path.Combine(parent,".patchbuilder-"+Guid.NewGuid().ToString("N")+".tmp");
            try {
                // CreateNew throws if that name already exists rather than overwriting it.
                using(FileStream fs=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None))
                {
                    Serializer().WriteObject(fs,manifest);
                    // An oversized result throws after writing, and the finally block then deletes
                    // the temporary file.
                    if(fs.Length>MaximumManifestBytes)throw Invalid("Манифест превышает 32 МБ.");
                    // Flush(true) pushes the data to disk before the file takes the manifest's
                    // name.
                    fs.Flush(true);
                }
                // After a successful Replace or Move the temporary file no longer exists, so
                // finally deletes nothing.
                if(File.Exists(full)) File.Replace(temp,full,null); else File.Move(temp,full);
            } finally { if(File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>
        /// Checks the path and every ancestor up to the drive root; components that do not exist
        /// are skipped.
        /// </summary>
        internal static void RejectReparseAncestors(string path){
            for(DirectoryInfo d=new DirectoryInfo(Path.GetFullPath(path));d!=null;d=d.Parent){
                try{if((File.GetAttributes(d.FullName)&FileAttributes.ReparsePoint)!=0)throw Invalid("Ссылки и точки соединения папок не поддерживаются: "+d.FullName);}
                catch(FileNotFoundException){}catch(DirectoryNotFoundException){}
            }
        }
        private static InvalidDataException Invalid(string message){return new InvalidDataException(message);}

        private static DataContractJsonSerializer Serializer()
        {
            // A new serializer per call, with the object-graph item limit set to one million.
            return new DataContractJsonSerializer(typeof(PatchManifest),new DataContractJsonSerializerSettings{MaxItemsInObjectGraph=1000000});
        }
    }

    /// <summary>
    /// A fresh instance is passed on each callback; during scanning TotalFiles and TotalBytes are
    /// running counts so far.
    /// </summary>
    public sealed class BuildProgress
    {
        public string Phase{get;set;}
        public string CurrentFile{get;set;}
        public int FilesCompleted{get;set;}
        public int TotalFiles{get;set;}
        public long BytesCompleted{get;set;}
        public long TotalBytes{get;set;}
        public long CurrentFileBytes{get;set;}
        public long CurrentFileSize{get;set;}
    }

    // Rescans the source tree immediately before and again after hashing. This
    // catches files changed during long runs.
    public static class ManifestBuilder
    {
        private sealed class SourceFile
        {
            public string Relative;
            public string Full;
            public long Size;
            /// <summary>
            /// LastWriteTimeUtc in ticks, compared exactly by CheckUnchanged and the final rescan.
            /// </summary>
            public long Modified;
        }

        public static PatchManifest Build(string root,string project,string version,string launch,CancellationToken cancel,Action<BuildProgress> progress)
        {
            // Forces one trailing separator, so "C:\patch" becomes "C:\patch\" and Scan can take
            // relative paths with Substring(root.Length).
            root=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
            if(!Directory.Exists(root))throw new DirectoryNotFoundException("Папка патча не найдена: "+root);
            ManifestCodec.RejectReparseAncestors(root);
            if(!ManifestCodec.Projects.Contains(project,StringComparer.Ordinal))throw new InvalidDataException("Неизвестный проект.");
            if(String.IsNullOrWhiteSpace(version)||version.Length>100||version.Any(Char.IsControl))throw new InvalidDataException("Некорректная версия патча.");
            ManifestCodec.ValidateRelativePath(launch);
            var files=Scan(root,cancel,progress);
            long total=files.Sum(f=>f.Size);
            // Format 1, so no transport data is set and TransportMetadataPresent stays false for
            // every entry.
            var manifest=new PatchManifest{Format=1,Project=project,Version=version,CreatedUtc=DateTime.UtcNow.ToString("o",CultureInfo.InvariantCulture),Launch=launch,Files=new List<PatchFile>()};
            // Launch is matched case-insensitively, then replaced with the on-disk casing so
            // Validate finds it in the path set.
            var launchFile=files.FirstOrDefault(f=>String.Equals(f.Relative,launch,StringComparison.OrdinalIgnoreCase));
            if(launchFile==null)throw new FileNotFoundException("В папке патча нет файла запуска «"+launch+"». Укажите путь к игровому EXE.");
            manifest.Launch=launchFile.Relative;
            // The 1 MiB buffer also serves as the FileStream buffer size.
            long hashed=0; var buffer=new byte[1048576];
            for(int i=0;i<files.Count;i++)
            {
                // Size and timestamp are compared with the scan result before the file is opened,
                // and again after hashing.
                cancel.ThrowIfCancellationRequested(); SourceFile f=files[i]; CheckUnchanged(f);
                using(SHA256 hash=SHA256.Create()) using(FileStream fs=new FileStream(f.Full,FileMode.Open,FileAccess.Read,FileShare.Read,buffer.Length,FileOptions.SequentialScan))
                {
                    if(fs.Length!=f.Size) throw Changed(f.Relative);
                    long fileBytes=0; int n;
                    while((n=fs.Read(buffer,0,buffer.Length))>0)
                    {
                        cancel.ThrowIfCancellationRequested();
                        hash.TransformBlock(buffer,0,n,buffer,0); fileBytes+=n;
                        if(progress!=null)progress(new BuildProgress{Phase="Вычисление SHA-256",CurrentFile=f.Relative,FilesCompleted=i,TotalFiles=files.Count,BytesCompleted=hashed+fileBytes,TotalBytes=total,CurrentFileBytes=fileBytes,CurrentFileSize=f.Size});
                    }
                    // A file that grew or shrank during reading fails either the metadata check or
                    // the byte count check.
                    hash.TransformFinalBlock(new byte[0],0,0); CheckUnchanged(f); if(fileBytes!=f.Size)throw Changed(f.Relative);
                    // Size records the bytes actually hashed, and the hash is stored as lowercase
                    // hex.
                    manifest.Files.Add(new PatchFile{Path=f.Relative,Size=fileBytes,Sha256=BitConverter.ToString(hash.Hash).Replace("-","").ToLowerInvariant()});
                }
                // Equal to fileBytes here, because a mismatch threw above.
                hashed+=f.Size;
                if(progress!=null)progress(new BuildProgress{Phase="Вычисление SHA-256",CurrentFile=f.Relative,FilesCompleted=i+1,TotalFiles=files.Count,BytesCompleted=hashed,TotalBytes=total,CurrentFileBytes=f.Size,CurrentFileSize=f.Size});
            }
            cancel.ThrowIfCancellationRequested();
            var rescanned=Scan(root,cancel,null);
            // Both scans return lists sorted the same way, so comparing by index detects added,
            // removed, resized or touched files.
            if(rescanned.Count!=files.Count||rescanned.Where((f,i)=>f.Relative!=files[i].Relative||f.Size!=files[i].Size||f.Modified!=files[i].Modified).Any())throw new IOException("Содержимое папки изменилось во время проверки. Повторите создание манифеста.");
            // Final validation catches cases the scan cannot, such as two paths that differ only
            // by case.
            ManifestCodec.Validate(manifest); return manifest;
        }

        /// <summary>
        /// Walks the tree depth-first with an explicit stack and returns files only; directories
        /// are traversed but not listed.
        /// </summary>
        private static List<SourceFile> Scan(string root,CancellationToken cancel,Action<BuildProgress> progress)
        {
            var list=new List<SourceFile>();
            var pending=new Stack<string>(); pending.Push(root); long total=0;
            while(pending.Count>0)
            {
                cancel.ThrowIfCancellationRequested(); string current=pending.Pop();
                // Every directory is checked when popped, the root included.
                if((File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("Ссылка в папке патча: "+current);
                foreach(string path in Directory.EnumerateFileSystemEntries(current))
                {
                    cancel.ThrowIfCancellationRequested();
                    // With root "C:\patch\", "C:\patch\bin\a.dll" becomes "bin/a.dll".
                    string rel=path.Substring(root.Length).Replace('\\','/');
                    string top=rel.Split('/')[0];
                    // A protected first segment skips the whole subtree, for example everything
                    // under ".updater-cache"; temporary manifest files are skipped only at the
                    // root.
                    if(ManifestCodec.IsProtectedRootName(top)||(rel.IndexOf('/')<0&&top.StartsWith(".patchbuilder-",StringComparison.OrdinalIgnoreCase)&&top.EndsWith(".tmp",StringComparison.OrdinalIgnoreCase)))continue;
                    var attr=File.GetAttributes(path); if((attr&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("Ссылки в патче не поддерживаются: "+rel);
                    // Directory names are validated before they are pushed, so one bad folder name
                    // stops the scan.
                    ManifestCodec.ValidateRelativePath(rel);
                    if((attr&FileAttributes.Directory)!=0){pending.Push(path);continue;}
                    var fi=new FileInfo(path);
                    if(fi.Length>ManifestCodec.MaximumFileBytes)throw new InvalidDataException("Файл превышает 50 ГБ: "+rel);
                    total+=fi.Length; if(total>ManifestCodec.MaximumTotalBytes)throw new InvalidDataException("Патч превышает 1 ТБ.");
                    list.Add(new SourceFile{Full=path,Relative=rel,Size=fi.Length,Modified=fi.LastWriteTimeUtc.Ticks});
                    // Checked after adding, so the scan throws when the 100,001st file is found.
                    if(list.Count>ManifestCodec.MaximumFiles)throw new InvalidDataException("В патче более 100 000 файлов.");
                    if(progress!=null)progress(new BuildProgress{Phase="Сканирование папки",CurrentFile=rel,TotalFiles=list.Count,TotalBytes=total});
                }
            }
            // Case-insensitive ordinal sort gives a stable hashing order that the rescan can
            // compare against.
            list.Sort((a,b)=>String.Compare(a.Relative,b.Relative,StringComparison.OrdinalIgnoreCase));
            return list;
        }

        private static void CheckUnchanged(SourceFile file)
        {
            var fi=new FileInfo(file.Full);
            // A missing file, one that became a link, or any change in length or write time counts
            // as changed.
            if(!fi.Exists||(fi.Attributes&FileAttributes.ReparsePoint)!=0||fi.Length!=file.Size||fi.LastWriteTimeUtc.Ticks!=file.Modified)throw Changed(file.Relative);
        }
        private static IOException Changed(string file){return new IOException("Файл изменился во время вычисления SHA-256: "+file+". Закройте программы, меняющие патч, и повторите.");}
    }
}
