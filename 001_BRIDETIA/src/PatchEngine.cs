/*
 * Installs client updates into a root folder and can roll them back. Apply first calls Recover to
 * undo an interrupted install. It then checks an RSA-signed XML manifest, downloads and
 * hash-checks one ZIP archive and extracts it into a stage folder. Next it writes a journal of
 * which targets existed and backs those up, then copies and rehashes the files; Restore replays
 * the journal on failure. A second path runs Prepare, Install and Revalidate from a JSON manifest,
 * fetching each file through Fetch, and Install relies on the Pending manifest that Prepare sets.
 * Paths built from manifest or archive data pass through SafePath.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml;

namespace BRIDETIA
{
    public sealed class PatchEngine
    {
        /// <summary>
        /// Root is the full client folder, set by the second constructor or by Prepare. PublicKey
        /// is RSA key XML, loaded with FromXmlString in Apply.
        /// </summary>
        public string Root, PublicKey;
        /// <summary>
        /// Receives a message and a percentage; the empty default lets calls skip a null check,
        /// unlike BeforeReplace.
        /// </summary>
        public Action<string, int> Progress = (a,e)=>{};
        public Action<string> BeforeReplace;
        /// <summary>
        /// The update check's per-file download: the entry and the staging file it must be written to.
        /// </summary>
        public Action<Entry, string> Fetch;
        /// <summary>
        /// Set by Prepare and read by Install, so Install needs Prepare to have run first.
        /// </summary>
        Manifest Pending;
        public PatchEngine(){}
        public PatchEngine(string root, string key){ Root=Path.GetFullPath(root); PublicKey=key; }
        /// <summary>
        /// Length is compared before hashing, so a file of the wrong size is rejected without being
        /// read; hashes compare case-insensitively.
        /// </summary>
        static bool Same(string path, Entry e){ return File.Exists(path)&&new FileInfo(path).Length==e.Size&&FileHash(path).Equals(e.Hash,StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// BitConverter gives "AB-CD-..."; removing dashes and lowering yields 64 lowercase hex
        /// characters.
        /// </summary>
        static string Hash(byte[] bytes){ using(var s=SHA256.Create()) return BitConverter.ToString(s.ComputeHash(bytes)).Replace("-","").ToLowerInvariant(); }
        public static string FileHash(string path){ using(var s=SHA256.Create()) using(var f=File.OpenRead(path)) return BitConverter.ToString(s.ComputeHash(f)).Replace("-","").ToLowerInvariant(); }
        public static string SafePath(string root, string relative)
        {
            // Rejects empty, absolute, backslash, drive-colon and NUL-containing paths; only '/'
            // separates segments.
            if(string.IsNullOrEmpty(relative)||relative.StartsWith("/")||relative.Contains("\\")||relative.Contains(":")||relative.Contains("\0")) throw new InvalidDataException("Invalid patch path");
            // Each segment may not be empty (as in "a//b"), a dot segment, end in a dot or space,
            // or hold a wildcard. Device names are tested on the text before the first dot, so
            // "nul.txt" and "COM1.dat" fail while "COM10" passes its length-4 test.
            var parts=relative.Split('/'); foreach(var p in parts){ if(p.Length==0||p=="."||p==".."||p.EndsWith(".")||p.EndsWith(" ")||p.IndexOfAny(new[]{'<','>','|','?','*'})>=0) throw new InvalidDataException("Invalid patch path"); var n=p.Split('.')[0].ToUpperInvariant(); if(n=="CON"||n=="PRN"||n=="AUX"||n=="NUL"||n.Length==4&&(n.StartsWith("COM")||n.StartsWith("LPT"))&&char.IsDigit(n[3])) throw new InvalidDataException("Reserved patch path"); }
            // The appended separator keeps a sibling such as "C:\game2" from passing the prefix
            // test for "C:\game".
            var full=Path.GetFullPath(Path.Combine(root,relative.Replace('/',Path.DirectorySeparatorChar))); var rootFull=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
            if(!full.StartsWith(rootFull,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Patch leaves client folder");
            // Walks from the target up to the root itself (the root without its separator is
            // Length-1) and refuses any existing reparse point, such as a junction or symlink.
            for(var item=full;item!=null&&item.Length>=rootFull.Length-1;item=Path.GetDirectoryName(item)) if((File.Exists(item)||Directory.Exists(item))&&(File.GetAttributes(item)&FileAttributes.ReparsePoint)!=0) throw new InvalidDataException("Linked patch path");
            return full;
        }
        /// <summary>
        /// https sources are fetched with TLS 1.2, 30-second timeouts, no redirects and no caching.
        /// Other absolute non-file URIs are refused, and anything else is opened as a local file.
        /// </summary>
        static byte[] Read(string source, long limit)
        {
            Uri uri;
            if(Uri.TryCreate(source,UriKind.Absolute,out uri)&&uri.Scheme=="https")
            {
                // This setting is process-wide and affects later requests too.
                ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
                var r=(HttpWebRequest)WebRequest.Create(uri); r.Timeout=30000; r.ReadWriteTimeout=30000; r.AllowAutoRedirect=false; r.CachePolicy=new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                using(var response=r.GetResponse()) using(var stream=response.GetResponseStream()){ return Limited(stream,limit); }
            }
            if(Uri.TryCreate(source,UriKind.Absolute,out uri)&&!uri.IsFile) throw new InvalidDataException("Update address requires HTTPS");
            using(var stream=File.OpenRead(source)) return Limited(stream,limit);
        }
        /// <summary>
        /// Copies in 64 KiB chunks and throws as soon as the total would exceed limit, so oversize
        /// input is never fully buffered. Exactly limit bytes are allowed.
        /// </summary>
        static byte[] Limited(Stream stream,long limit){ using(var m=new MemoryStream()){ var b=new byte[65536]; int n; while((n=stream.Read(b,0,b.Length))>0){ if(m.Length+n>limit) throw new InvalidDataException("Patch size limit exceeded"); m.Write(b,0,n);} return m.ToArray(); } }
        /// <summary>
        /// DTDs are prohibited and no resolver is set, so no external entity or DTD is ever loaded.
        /// </summary>
        static XmlDocument Parse(byte[] data){ var doc=new XmlDocument(); doc.XmlResolver=null; var settings=new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null}; using(var r=XmlReader.Create(new MemoryStream(data),settings)) doc.Load(r); return doc; }
        /// <summary>
        /// This folder's presence means an Apply did not finish; Recover clears it.
        /// </summary>
        string Work { get { return Path.Combine(Root,"BRIDETIA","transaction"); } }
        /// <summary>
        /// old="1" means the file existed and is copied back from its backup. Otherwise the file
        /// was new and is deleted. A missing backup throws and leaves Work in place.
        /// </summary>
        void Restore(XmlDocument journal)
        {
            foreach(XmlElement e in journal.SelectNodes("/transaction/file"))
            {
                var path=SafePath(Root,e.GetAttribute("path"));
                if(e.GetAttribute("old")=="1"){ var backup=SafePath(Path.Combine(Work,"backup"),e.GetAttribute("path")); if(!File.Exists(backup)) throw new IOException("Missing update recovery backup"); Directory.CreateDirectory(Path.GetDirectoryName(path)); File.Copy(backup,path,true); }
                else if(File.Exists(path)) File.Delete(path);
            }
        }
        /// <summary>
        /// Apply saves journal.xml before the first overwrite, so a journal means client files may
        /// be half-replaced. Work without a journal only holds an unused stage and is simply
        /// deleted.
        /// </summary>
        public void Recover()
        {
            var journalPath=Path.Combine(Work,"journal.xml");
            if(File.Exists(journalPath)){ Progress("Restoring previous client files...",0); Restore(Parse(File.ReadAllBytes(journalPath))); Directory.Delete(Work,true); return; }
            if(Directory.Exists(Work)) Directory.Delete(Work,true);
        }
        /// <summary>
        /// Copies one update file (https or a local path) to destination, capped as one patch file is.
        /// </summary>
        public static void Download(string source, string destination){ File.WriteAllBytes(destination,Read(source,128*1024*1024)); }
        /// <summary>
        /// Reads the update check's JSON manifest; one without a version or files is refused.
        /// </summary>
        public static Manifest ReadManifest(string path){ var m=new JavaScriptSerializer().Deserialize<Manifest>(Encoding.UTF8.GetString(Read(path,4*1024*1024))); if(m==null||string.IsNullOrEmpty(m.Version)||m.Files==null||m.Files.Count==0) throw new InvalidDataException("Invalid update manifest"); return m; }
        /// <summary>
        /// Fetches every client file that is missing or differs in size or hash into a staging folder
        /// under temp, checks each against the manifest, and returns that folder.
        /// </summary>
        public string Prepare(string root, Manifest m, string temp, Action<string, double> progress)
        {
            // Besides staging, this sets Root and Pending for Install. progress gets a fraction
            // from 0 to 1, not a percentage.
            Root=Path.GetFullPath(root); Pending=m; var stage=Path.Combine(temp,"stage"); Directory.CreateDirectory(stage); int done=0;
            // Files already matching are not fetched but still counted: with 4 files, progress
            // after the third is 0.75. Whatever Fetch writes must match size and hash.
            foreach(var e in m.Files){ if(!Same(SafePath(Root,e.Path),e)){ var s=SafePath(stage,e.Path); Directory.CreateDirectory(Path.GetDirectoryName(s)); Fetch(e,s); if(!Same(s,e)) throw new InvalidDataException("Downloaded file verification failed: "+e.Path); } progress("Checking client files...",(double)(++done)/m.Files.Count); }
            return stage;
        }
        /// <summary>
        /// Copies the staged files over the client's and returns the file in BRIDETIA/install-stage,
        /// its folder made, where the caller records the manifest just installed.
        /// </summary>
        public string Install(string source)
        {
            // Entries with no staged file are skipped, since Prepare staged only the ones that
            // differed.
            foreach(var e in Pending.Files){ var s=SafePath(source,e.Path); if(!File.Exists(s)) continue; if(BeforeReplace!=null) BeforeReplace(e.Path); var target=SafePath(Root,e.Path); Directory.CreateDirectory(Path.GetDirectoryName(target)); File.Copy(s,target,true); }
            var applied=Path.Combine(Root,"BRIDETIA","install-stage","new-"+Pending.Version+".json"); Directory.CreateDirectory(Path.GetDirectoryName(applied)); return applied;
        }
        /// <summary>
        /// Rehashes every client file in the manifest; a mismatch throws.
        /// </summary>
        public void Revalidate(string root, Manifest m, Action<string, double> progress){ int done=0; foreach(var e in m.Files){ if(!Same(SafePath(root,e.Path),e)) throw new IOException("Installed file verification failed: "+e.Path); progress("Verifying client files...",(double)(++done)/m.Files.Count); } }
        /// <summary>
        /// Returns the manifest version, both when nothing needed installing and after a completed
        /// install.
        /// </summary>
        public string Apply(string manifestLocation)
        {
            // Recovery runs first so an earlier interrupted install is undone before files are
            // compared.
            Recover(); Progress("Checking updates...",5);
            // The signature is read from the same location with ".sig" appended and capped at 16
            // KiB.
            byte[] manifest=Read(manifestLocation,4*1024*1024), signature=Read(manifestLocation+".sig",16384);
            // PKCS#1 v1.5 SHA-256 verification over the raw bytes happens before any XML parsing.
            using(var rsa=new RSACryptoServiceProvider()){ rsa.FromXmlString(PublicKey); if(!rsa.VerifyData(manifest,CryptoConfig.MapNameToOID("SHA256"),signature)) throw new InvalidDataException("Update signature rejected"); }
            var doc=Parse(manifest); var root=doc.DocumentElement; if(root.Name!="bridetia"||root.GetAttribute("schema")!="1") throw new InvalidDataException("Unsupported update format");
            var version=root.GetAttribute("version"); var archive=root.GetAttribute("archive"); if(version.Length==0) throw new InvalidDataException("Missing patch version");
            var entries=new List<Entry>(); var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase); long expected=0;
            // Each file needs a safe path outside the protected names (compared lowercase), must
            // be unique ignoring case, sized 0 to 128 MiB, with a 64-hex-digit hash. Running
            // totals cap the patch at 512 MiB and 10,000 entries.
            foreach(XmlElement f in root.SelectNodes("file")){ var path=f.GetAttribute("path"); SafePath(Root,path); var lower=path.ToLowerInvariant(); if(lower.StartsWith("bridetia/")||lower=="bridetia.exe"||lower=="play.exe"||lower=="server.dat"||lower=="gameserver.ini"||lower=="autopatch.exe"||lower=="flash.ocx"||lower.StartsWith("screenshot/")||lower.StartsWith("log/")) throw new InvalidDataException("Patch targets a protected file"); if(!seen.Add(path)) throw new InvalidDataException("Duplicate patch path"); long size; var h=f.GetAttribute("sha256"); if(!long.TryParse(f.GetAttribute("size"),out size)||size<0||size>128*1024*1024||h.Length!=64) throw new InvalidDataException("Invalid patch file metadata"); foreach(char c in h) if(!Uri.IsHexDigit(c)) throw new InvalidDataException("Invalid patch hash"); expected+=size; if(expected>512*1024*1024||entries.Count>=10000) throw new InvalidDataException("Patch expansion limit exceeded"); entries.Add(new Entry{Path=path,Hash=h,Size=size}); }
            if(entries.Count==0) throw new InvalidDataException("Empty patch");
            // If every listed file already matches, no archive is downloaded.
            var current=true; foreach(var e in entries) if(!Same(SafePath(Root,e.Path),e)){current=false;break;}
            if(current){ Progress("Client is up to date.",100); return version; }
            string location; Uri mu;
            if(Uri.TryCreate(manifestLocation,UriKind.Absolute,out mu)&&mu.Scheme=="https"){ var ar=new Uri(mu,archive); if(ar.Scheme!="https"||ar.Host!=mu.Host||ar.Port!=mu.Port) throw new InvalidDataException("Patch host mismatch"); location=ar.AbsoluteUri; }
            else location=SafePath(Path.GetDirectoryName(Path.GetFullPath(manifestLocation)),archive);
            // The declared size is both Read's limit and an exact-length check, so a short or long
            // download fails.
            long archiveSize; if(!long.TryParse(root.GetAttribute("size"),out archiveSize)||archiveSize<1||archiveSize>256*1024*1024) throw new InvalidDataException("Invalid archive size");
            Progress("Downloading update...",15); byte[] patch=Read(location,archiveSize); if(patch.Length!=archiveSize||!Hash(patch).Equals(root.GetAttribute("sha256"),StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Patch download verification failed");
            // Unzip verifies every entry before any client file is touched.
            Directory.CreateDirectory(Work); var stage=Path.Combine(Work,"stage"); Directory.CreateDirectory(stage); Progress("Verifying client files...",40); Unzip(patch,stage,entries);
            var journal=new XmlDocument(); journal.LoadXml("<transaction/>");
            // A target that is a directory throws before any copy. Existing targets are backed up
            // under Work/backup and journaled as old="1".
            foreach(var e in entries){ var target=SafePath(Root,e.Path); bool existed=File.Exists(target); if(Directory.Exists(target)) throw new IOException("Patch target is a directory"); if(existed){ var backup=SafePath(Path.Combine(Work,"backup"),e.Path); Directory.CreateDirectory(Path.GetDirectoryName(backup)); File.Copy(target,backup,true); } var n=journal.CreateElement("file"); n.SetAttribute("path",e.Path); n.SetAttribute("old",existed?"1":"0"); journal.DocumentElement.AppendChild(n); }
            // Saved before overwriting so Recover can undo a crash during copying.
            journal.Save(Path.Combine(Work,"journal.xml"));
            // Any exception restores the journaled files, deletes Work and rethrows.
            try
            {
                // Progress runs 60 to 95 with integer division: with 7 entries, the second copy
                // reports 60+70/7=70.
                int done=0; foreach(var e in entries){ if(BeforeReplace!=null) BeforeReplace(e.Path); var target=SafePath(Root,e.Path); Directory.CreateDirectory(Path.GetDirectoryName(target)); File.Copy(SafePath(stage,e.Path),target,true); Progress("Installing update...",60+((++done)*35/entries.Count)); }
                foreach(var e in entries) if(!FileHash(SafePath(Root,e.Path)).Equals(e.Hash,StringComparison.OrdinalIgnoreCase)) throw new IOException("Installed file verification failed");
            }
            catch { Restore(journal); Directory.Delete(Work,true); throw; }
            // Moving Work to a UTC-timestamped Backups folder keeps the backups and journal, and
            // leaves nothing for Recover.
            var keep=Path.Combine(Root,"BRIDETIA","Backups",DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff")); Directory.CreateDirectory(Path.GetDirectoryName(keep)); Directory.Move(Work,keep); Progress("Update complete.",100); return version;
        }
        /// <summary>
        /// The bounds checks turn truncated data into InvalidDataException; BitConverter reads in
        /// machine byte order.
        /// </summary>
        static uint U32(byte[] a,int o){ if(o<0||o>a.Length-4) throw new InvalidDataException("Truncated ZIP"); return BitConverter.ToUInt32(a,o); }
        static int U16(byte[] a,int o){ if(o<0||o>a.Length-2) throw new InvalidDataException("Truncated ZIP"); return BitConverter.ToUInt16(a,o); }
        /// <summary>
        /// Bitwise CRC-32 with the reflected polynomial, matching the CRC stored in ZIP headers.
        /// </summary>
        static uint Crc(byte[] a){ uint c=0xFFFFFFFF; foreach(byte b in a){ c^=b; for(int i=0;i<8;i++) c=(c>>1)^(((c&1)!=0)?0xEDB88320u:0); } return ~c; }
        static void Unzip(byte[] zip,string stage,List<Entry> entries)
        {
            // Scans back over the 22-byte end record plus at most a 65535-byte comment. It takes
            // only a record whose comment ends exactly at the data's end.
            int end=-1; for(int i=zip.Length-22;i>=Math.Max(0,zip.Length-65557);i--) if(U32(zip,i)==0x06054b50 && i+22+U16(zip,i+20)==zip.Length){end=i;break;}
            // Only single-disk archives are accepted: disk numbers must be zero and the disk's
            // entry count must equal the total.
            if(end<0||U16(zip,end+4)!=0||U16(zip,end+6)!=0||U16(zip,end+8)!=U16(zip,end+10)) throw new InvalidDataException("Unsupported ZIP");
            int count=U16(zip,end+10),p=checked((int)U32(zip,end+16)),expected=entries.Count; if(count!=expected) throw new InvalidDataException("ZIP file list mismatch");
            // Ordinal lookup means archive names must match manifest case exactly.
            var wanted=new Dictionary<string,Entry>(StringComparer.Ordinal); foreach(var e in entries) wanted.Add(e.Path,e);
            for(int n=0;n<count;n++)
            {
                if(U32(zip,p)!=0x02014b50) throw new InvalidDataException("Invalid ZIP directory");
                int flags=U16(zip,p+8),method=U16(zip,p+10),nl=U16(zip,p+28),el=U16(zip,p+30),cl=U16(zip,p+32); uint crc=U32(zip,p+16),compressed=U32(zip,p+20),uncompressed=U32(zip,p+24),local=U32(zip,p+42);
                // Refuses encrypted entries (flag bit 0), methods other than stored or deflate,
                // and entries whose Unix mode marks a symlink.
                if((flags&1)!=0||(method!=0&&method!=8)||((U32(zip,p+38)>>16)&0xF000)==0xA000) throw new InvalidDataException("Unsupported ZIP entry");
                // Strict UTF-8 throws on invalid bytes. Removing each match makes a repeated name
                // fail its second lookup.
                string name=new UTF8Encoding(false,true).GetString(zip,p+46,nl); Entry e; if(!wanted.TryGetValue(name,out e)||e.Size!=uncompressed) throw new InvalidDataException("Unexpected ZIP file"); wanted.Remove(name);
                // The local header must repeat the method, flags and name; data begins after its
                // name and extra field and must fit in the buffer.
                int h=checked((int)local); if(U32(zip,h)!=0x04034b50||U16(zip,h+8)!=method||U16(zip,h+6)!=flags) throw new InvalidDataException("Invalid ZIP header"); int hn=U16(zip,h+26); if(new UTF8Encoding(false,true).GetString(zip,h+30,hn)!=name) throw new InvalidDataException("ZIP name mismatch"); int data=h+30+hn+U16(zip,h+28); if(data<0||compressed>int.MaxValue||data>zip.Length-(int)compressed) throw new InvalidDataException("Truncated ZIP entry");
                // Limited caps decompressed output at the declared size. Length, CRC and manifest
                // SHA-256 must then all match.
                byte[] raw; using(var ms=new MemoryStream(zip,data,(int)compressed)) if(method==0) raw=Limited(ms,uncompressed); else using(var d=new DeflateStream(ms,CompressionMode.Decompress)) raw=Limited(d,uncompressed); if(raw.Length!=uncompressed||Crc(raw)!=crc||!Hash(raw).Equals(e.Hash,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Extracted patch verification failed");
                var outPath=SafePath(stage,name); Directory.CreateDirectory(Path.GetDirectoryName(outPath)); File.WriteAllBytes(outPath,raw);
                // Moves past the 46-byte fixed header plus the name, extra field and comment.
                p+=46+nl+el+cl;
            }
            if(wanted.Count!=0) throw new InvalidDataException("Missing patch files");
        }
    }
}
