/*
 * Converts images, audio, video and PDFs by running bundled ffmpeg and pdftoppm executables, and
 * writes each result beside its source without replacing anything. Main chooses a mode from the
 * command line: shell-menu registration, opening a result from a notification link, one-shot or
 * batch conversion in a tray icon or console run, or the queue window. Every mode reaches
 * ConvertFile, which validates the target, picks a free output name, and builds the result under a
 * temporary name before moving it into place. The static PdfDpi is shared state that each mode
 * sets before converting and ConvertFile reads. The online part fetches a signed update manifest,
 * downloads and checks an installer, and sends problem reports, with each network job run inside
 * an OnlineWork progress dialog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Timer = System.Windows.Forms.Timer;

/// <summary>
/// Serves as the queue window and also hosts the static conversion, shell-integration, notification
/// and update helpers that Main calls directly for the command-line modes, without creating a
/// window.
/// </summary>
class FileConvert : Form {
    /// <summary>
    /// Compared with the manifest version to decide whether an update is newer, and sent in the
    /// User-Agent header and in problem reports.
    /// </summary>
    const string OnlineVersion = "3.3.0";
    /// <summary>
    /// Base for every network call. TrustedUrl accepts only HTTPS URLs with this host and port
    /// whose path lies under this base.
    /// </summary>
    const string ServiceUrl = "https://download.calmedex.example/fileconvert";
    /// <summary>
    /// RSA public key in XML form. VerifyManifest uses it to check the SHA-256 signature on the
    /// manifest payload before any of the payload is trusted or parsed.
    /// </summary>
    const string UpdatePublicKey = "<RSAKeyValue><Modulus>qpVy1rpDXbK7LL/1MEDzBl1cLedy0VG9brgehzXSiODkjoSOYmOrWqdxxEfxtvVzNnfw4kycGKPu3pj8oNn/+ROGQtP9Jjai8jy78nJ0GzlubBB2Tcz3ofNfBimzAxIA3dYVEk5+xbUyR2KdSczNM8C3aTH9FSFuTLct+CHjmaS2RnLrYi/2nBOK2Vquekhs8AnspZjZ+dGEN8ky99C6yZvIVC9n4k2ALcCyMXL/YuJ7luCvHVxC1l/uUAYnilRJMoqyxldDRDh2qzvXyt3pEjrb0v78TVAPOTWtqs4dWjqQvNLEcOYFy7lgHj71ER7AQ87pzQY8mvRGZSIPHZqhSoxxaUvfs/9eVVqdgoZthVjVTVgwegqwwBrdTISn4vJlsNmXqXCh9b6rNj6Z+qBDlSXjWr4QJAKiSQVxgIZuSiSYOcJaQ30IvrVu099Ld8Usas+KGpX/Os3/+Q03rplIWDKK23S3MPjNZAHNlLdzNyVrRwq15adJaATnyfxsiach</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    /// <summary>
    /// SHParseDisplayName turns a path into a shell item ID list allocated with COM memory, so
    /// callers release it with Marshal.FreeCoTaskMem.
    /// </summary>
    [DllImport("shell32.dll", EntryPoint="SHParseDisplayName", CharSet=CharSet.Unicode)] static extern int SHParseDisplayName(string name, IntPtr bind, out IntPtr pidl, uint attributes, out uint result);
    [DllImport("shell32.dll", EntryPoint="SHOpenFolderAndSelectItems")] static extern int SHOpenFolderAndSelectItems(IntPtr pidl, uint count, IntPtr items, uint flags);
    /// <summary>
    /// ILFindLastID returns a pointer into an existing ID list at its last item rather than a new
    /// allocation, so RevealMany frees only the full lists it parsed.
    /// </summary>
    [DllImport("shell32.dll", EntryPoint="ILFindLastID")] static extern IntPtr ILFindLastID(IntPtr item);
    /// <summary>
    /// Resolved once at type initialisation. The tool executables, Assets icons, shell DLL and
    /// last-error.txt are all located under this folder.
    /// </summary>
    static readonly string Root = FindRoot();
    /// <summary>
    /// NotifyResult.ps1 is taken from here, which can differ from Root when ffmpeg.exe does not sit
    /// next to the executable.
    /// </summary>
    static readonly string CodeRoot = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Notification tokens are stored here as token.path, plus token.items, token.summary and
    /// token.errors.txt for batches. OpenNotification reads them back when a notification link is
    /// activated.
    /// </summary>
    static readonly string StateRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "File Convert", "notifications");
    /// <summary>
    /// Process-wide render resolution for PDF pages. It must be assigned before a conversion
    /// starts, because ConvertFile reads it directly; the argument paths accept only 300 and 600.
    /// </summary>
    static int PdfDpi = 300;
    /// <summary>
    /// These extension lists decide Kind, and Register also uses them to choose which file types
    /// get shell menu entries. An extension missing from all three lists and not .pdf is
    /// unsupported.
    /// </summary>
    static readonly string[] Images = new [] {".png",".jpg",".jpeg",".bmp",".tif",".tiff",".webp"};
    static readonly string[] Audio = new [] {".mp3",".wav",".m4a",".aac",".flac",".ogg",".opus",".wma"};
    static readonly string[] Video = new [] {".mp4",".mkv",".mov",".avi",".webm",".wmv",".m4v",".mpeg",".mpg"};
    static readonly Color Ink = Color.FromArgb(24,36,56), Muted = Color.FromArgb(105,119,141), Blue = Color.FromArgb(45,101,235);
    /// <summary>
    /// A MaxJsonLength of 25165824 characters (24 × 1048576) bounds both serialized problem reports
    /// and parsed responses. RecursionLimit caps how deeply nested the parsed JSON may be.
    /// </summary>
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer{MaxJsonLength=25165824,RecursionLimit=40};
    /// <summary>
    /// inputs holds full paths in the same order as the queue rows, so index i in the list is row i
    /// in the ListView; RemoveSelected and ConvertQueue depend on that pairing. outputs collects
    /// the results of the latest run for the open-results button.
    /// </summary>
    readonly List<string> inputs = new List<string>(), outputs = new List<string>();
    readonly ListView queue = new ListView();
    readonly ComboBox format = new ComboBox();
    readonly ComboBox dpiChoice = new ComboBox();
    readonly Button run = new Button(), add = new Button(), remove = new Button(), clear = new Button(), open = new Button();
    readonly Label summary = new Label(), status = new Label();
    readonly ProgressBar progress = new ProgressBar();
    /// <summary>
    /// True while ConvertQueue runs. While it is set, drops, Delete-key removal and closing the
    /// form are blocked, and a downloaded update is not launched.
    /// </summary>
    bool busy;
    /// <summary>
    /// Stops a second update check from starting while one is already running, including the
    /// automatic check on Shown.
    /// </summary>
    bool checkingOnline;
    /// <summary>
    /// Uses the executable's own folder as the tool root only when ffmpeg.exe is found there;
    /// otherwise it falls back to the per-user application data folder.
    /// </summary>
    static string FindRoot() {
        string local = AppDomain.CurrentDomain.BaseDirectory;
        if (File.Exists(Path.Combine(local, "ffmpeg.exe"))) return local;
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "File Convert");
    }
    /// <summary>
    /// Classifies a file by its extension alone, ignoring case. For example, Clip.MOV gives
    /// "video". Anything unlisted gives the empty string, which callers treat as unsupported.
    /// </summary>
    static string Kind(string file) {
        string e = Path.GetExtension(file).ToLowerInvariant();
        if (Array.IndexOf(Images,e) >= 0) return "image";
        if (Array.IndexOf(Audio,e) >= 0) return "audio";
        if (Array.IndexOf(Video,e) >= 0) return "video";
        if (e == ".pdf") return "pdf";
        return "";
    }
    /// <summary>
    /// Normalises extension aliases so the source's own format can be removed from its target list.
    /// For example, photo.JPEG gives "jpg" and scan.tif gives "tiff".
    /// </summary>
    static string Canonical(string file) {
        string e = Path.GetExtension(file).TrimStart('.').ToLowerInvariant();
        if (e == "jpeg") return "jpg";
        if (e == "tif") return "tiff";
        return e;
    }
    /// <summary>
    /// Offers the targets for the source's kind, minus its own canonical format, and throws for
    /// unsupported kinds. For example, a .jpg gives png, webp, bmp, tiff and pdf, and a .wav gives
    /// mp3, m4a, flac and ogg. Video sources also list audio formats, which ConvertFile handles by
    /// dropping the picture.
    /// </summary>
    static string[] Formats(string file) {
        string[] all;
        switch(Kind(file)){case "image":all=new[]{"png","jpg","webp","bmp","tiff","pdf"};break;case "audio":all=new[]{"mp3","wav","m4a","flac","ogg"};break;case "video":all=new[]{"mp4","mov","mkv","webm","mp3","wav","m4a"};break;case "pdf":all=new[]{"png","jpg"};break;default:throw new Exception("ยังไม่รองรับไฟล์ชนิดนี้");}
        List<string> result=new List<string>(all); result.Remove(Canonical(file)); return result.ToArray();
    }
    /// <summary>
    /// Wraps a value in double quotes for a command line by deleting embedded quotes instead of
    /// escaping them. Windows file names cannot contain quote characters, so real paths pass
    /// through unchanged.
    /// </summary>
    static string Quote(string value) { return "\"" + value.Replace("\"", "") + "\""; }
    /// <summary>
    /// Maps a target format to one of four icon files under Assets. Anything that is not an audio
    /// format, a video container or pdf, including png and jpg, uses image.ico.
    /// </summary>
    static string IconFor(string format){string kind=Array.IndexOf(new[]{"mp3","wav","m4a","flac","ogg"}, format)>=0?"audio":Array.IndexOf(new[]{"mp4","mov","mkv","webm"}, format)>=0?"video":format=="pdf"?"pdf":"image";return Path.Combine(Root,"Assets",kind+".ico");}

    /// <summary>
    /// Runs a tool hidden and waits for it. Standard error is read to the end before WaitForExit so
    /// the child cannot block on a full pipe. A non-zero exit code raises an exception carrying at
    /// most the last 2500 characters of that output.
    /// </summary>
    static void Execute(string exe, string args) {
        using(Process p=new Process()) {
            p.StartInfo=new ProcessStartInfo(exe,args){UseShellExecute=false,CreateNoWindow=true,RedirectStandardError=true};
            p.Start(); string err=p.StandardError.ReadToEnd(); p.WaitForExit();
            if(p.ExitCode!=0) throw new Exception(err.Length>2500?err.Substring(err.Length-2500):err);
        }
    }
    /// <summary>
    /// -n makes ffmpeg refuse to overwrite an existing target, and -nostdin stops it waiting for
    /// console input. The options string must end with a space, because the quoted target is
    /// appended straight after it.
    /// </summary>
    static void FFmpeg(string source, string target, string options){Execute(Path.Combine(Root,"ffmpeg.exe"),"-hide_banner -loglevel error -nostdin -n -i "+Quote(source)+" "+options+Quote(target));}
    static bool IsVideoTarget(string format){return Array.IndexOf(new[]{"mp4","mov","mkv","webm"}, format)>=0;}

    /// <summary>
    /// Single entry point for every conversion mode. It returns the path of the new file, or of a
    /// new folder of page images when the source is a PDF; the source file itself is only read.
    /// </summary>
    public static string ConvertFile(string source, string target){
        source=Path.GetFullPath(source); if(!File.Exists(source))throw new Exception("ไม่พบไฟล์ต้นฉบับ");
        // Because Formats excludes the source's own canonical format, this check also rejects
        // same-format conversions such as jpeg to jpg.
        if(Array.IndexOf(Formats(source),target)<0)throw new Exception("รูปแบบปลายทางไม่รองรับ หรือเป็นสกุลเดียวกับต้นฉบับ");
        // Output names gain _converted and, when that name is taken by a file or a folder, _2, _3
        // and so on. For example, holiday.png to jpg gives holiday_converted.jpg, then
        // holiday_converted_2.jpg. PDF output is a folder, so its name gets no extension.
        string folder=Path.GetDirectoryName(source), baseName=Path.GetFileNameWithoutExtension(source)+"_converted";
        string finalPath=Path.Combine(folder,baseName+(Kind(source)=="pdf"?"":"."+target));
        for(int n=2;File.Exists(finalPath)||Directory.Exists(finalPath);n++)finalPath=Path.Combine(folder,baseName+"_"+n+(Kind(source)=="pdf"?"":"."+target));
        if(Kind(source)=="pdf"){
            // The output folder is created first so pdftoppm can write its page images into it.
            Directory.CreateDirectory(finalPath);
            // If the tool fails or produces nothing, an empty folder is removed before the
            // exception is rethrown. A folder that already holds some pages is left in place.
            try{
                // -r sets the render resolution from PdfDpi, and the page prefix makes pdftoppm
                // write files named page followed by each page number. JPEG output uses quality
                // 97.
                Execute(Path.Combine(Root,"poppler","pdftoppm.exe"),"-r "+PdfDpi+" "+(target=="png"?"-png":"-jpeg -jpegopt quality=97")+" "+Quote(source)+" "+Quote(Path.Combine(finalPath,"page")));
                // A clean exit that produced no images still counts as a failure.
                if(Directory.GetFiles(finalPath).Length==0)throw new Exception("PDF ไม่มีหน้าที่แปลงได้");
            }catch{if(Directory.GetFiles(finalPath).Length==0)Directory.Delete(finalPath);throw;}
            return finalPath;
        }
        // The result is first built in a dot-prefixed, GUID-named draft in the same folder. A
        // failed or partial result therefore never appears under the final name, and the later
        // move stays on the same volume.
        string draft=Path.Combine(folder,".fileconvert-"+Guid.NewGuid().ToString("N")+"."+target);
        try{
            if(Kind(source)=="image"&&target=="pdf")ImageToPdf(source,draft);
            else if(Kind(source)=="video"&&IsVideoTarget(target))ConvertVideo(source,draft,target);
            else{
                // Image-to-image keeps a single frame, and -q:v 2 asks for high JPEG quality.
                // Every other target here is audio extraction, where -vn drops any picture.
                // Because only targets allowed by Formats reach this point, the final fallback
                // branch only ever handles ogg, using Vorbis.
                string options = Kind(source)=="image" ? "-frames:v 1 "+(target=="jpg" ? "-q:v 2 " : "") :
                    target=="mp3" ? "-vn -c:a libmp3lame -q:a 2 " :
                    target=="wav" ? "-vn -c:a pcm_s16le " :
                    target=="m4a" ? "-vn -c:a aac -b:a 192k " :
                    target=="flac" ? "-vn -c:a flac " :
                    "-vn -c:a libvorbis -q:a 5 ";
                FFmpeg(source,draft,options);
            }
            // ffmpeg can exit cleanly yet write nothing, so a missing or zero-length draft is
            // treated as a failure.
            if(!File.Exists(draft) || new FileInfo(draft).Length==0)throw new Exception("ไม่สามารถสร้างไฟล์ปลายทางได้");
            // File.Move does not overwrite. If something created finalPath after the name check,
            // the move throws and the finally block removes the draft.
            File.Move(draft,finalPath);
            // After a successful move the draft no longer exists, so the finally block leaves the
            // result alone.
            return finalPath;
        }finally{if(File.Exists(draft))File.Delete(draft);}
    }
    /// <summary>
    /// First tries a fast remux that copies the first video stream and, because of the trailing ?,
    /// the first audio stream only if one exists. If that fails, the partial output is deleted and
    /// the streams are re-encoded instead.
    /// </summary>
    static void ConvertVideo(string source, string output, string format){
        try{
            // +faststart moves the MP4/MOV index to the front of the file; other containers do not
            // get the flag.
            FFmpeg(source,output,"-map 0:v:0 -map 0:a:0? -c copy "+((format=="mp4"||format=="mov")?"-movflags +faststart ":""));return;
        }catch{if(File.Exists(output))File.Delete(output);}
        // Shared stream mapping for the re-encode. On the H.264 path the scale filter rounds each
        // dimension up to an even number, because yuv420p needs even sizes; for example, 1281×721
        // becomes 1282×722.
        string options="-map 0:v:0 -map 0:a:0? ";
        // webm uses constant-quality VP9 with Opus audio: -b:v 0 with -crf 32 lets quality rather
        // than bitrate drive the encoder, and the realtime deadline and cpu-used 6 favour speed.
        if(format=="webm")options+="-c:v libvpx-vp9 -deadline realtime -cpu-used 6 -row-mt 1 -crf 32 -b:v 0 -c:a libopus ";
        else options+="-c:v libx264 -crf 23 -preset veryfast -vf \"scale=ceil(iw/2)*2:ceil(ih/2)*2\" -pix_fmt yuv420p -c:a aac "+((format=="mp4"||format=="mov")?"-movflags +faststart ":"");
        FFmpeg(source,output,options);
    }
    /// <summary>
    /// The PDF structure is written as ASCII bytes, so fs.Position gives the exact byte offsets
    /// needed for the cross-reference table.
    /// </summary>
    static void WriteAscii(Stream stream,string text){byte[] bytes=Encoding.ASCII.GetBytes(text);stream.Write(bytes,0,bytes.Length);}
    /// <summary>
    /// Up to three decimals, using the invariant culture so a comma decimal separator never reaches
    /// the PDF.
    /// </summary>
    static string Number(double value){return value.ToString("0.###",CultureInfo.InvariantCulture);}
    /// <summary>
    /// Builds a one-page PDF by hand. ffmpeg first decodes any supported image to a temporary PNG
    /// beside the draft; GDI+ then flattens it onto white as 24-bit RGB, and the pixels are
    /// embedded as one Flate-compressed image. The temporary PNG is deleted in every case.
    /// </summary>
    static void ImageToPdf(string source,string output){
        string png=Path.ChangeExtension(output,".png");
        try{
            FFmpeg(source,png,"-frames:v 1 ");
            // Drawing onto a white 24bpp bitmap removes the alpha channel, so transparent areas
            // come out white.
            using(Image original=Image.FromFile(png))using(Bitmap bitmap=new Bitmap(original.Width,original.Height,PixelFormat.Format24bppRgb)){
                using(Graphics g=Graphics.FromImage(bitmap)){g.Clear(Color.White);g.DrawImageUnscaled(original,0,0);}
                byte[] image;
                using(MemoryStream ms=new MemoryStream()){
                    // A zlib header comes before the raw deflate data, because PDF FlateDecode
                    // expects zlib format. a and b are the running Adler-32 sums that close the
                    // stream.
                    ms.WriteByte(0x78);ms.WriteByte(0x9c);uint a=1,b=0;
                    BitmapData data=bitmap.LockBits(new Rectangle(0,0,bitmap.Width,bitmap.Height),ImageLockMode.ReadOnly,PixelFormat.Format24bppRgb);
                    // leaveOpen is true so the MemoryStream stays usable after the compressor is
                    // disposed; the checksum still has to be appended to it.
                    try{using(DeflateStream zip=new DeflateStream(ms,CompressionLevel.Optimal,true)){
                        // Rows are copied one at a time because Stride can include padding beyond
                        // the width × 3 bytes of pixel data.
                        byte[] line=new byte[bitmap.Width*3];
                        for(int y=0;y<bitmap.Height;y++){
                            Marshal.Copy(IntPtr.Add(data.Scan0,y*data.Stride),line,0,line.Length);
                            // GDI+ stores each pixel as blue, green, red. Swapping bytes 0 and 2
                            // gives the RGB order that /DeviceRGB expects.
                            for(int x=0;x<line.Length;x+=3){byte blue=line[x];line[x]=line[x+2];line[x+2]=blue;}
                            // Adler-32 is computed over the uncompressed bytes, with both sums
                            // taken modulo 65521 as zlib requires.
                            for(int i=0;i<line.Length;i++){a=(a+line[i])%65521;b=(b+a)%65521;}
                            zip.Write(line,0,line.Length);
                        }
                    }}finally{bitmap.UnlockBits(data);}
                    // The checksum is appended big-endian, high byte first, after disposing the
                    // DeflateStream has flushed all compressed data.
                    uint adler=(b<<16)|a;for(int shift=24;shift>=0;shift-=8)ms.WriteByte((byte)(adler>>shift));image=ms.ToArray();
                }
                // The page size in points places the pixels at 150 per inch. For example, a
                // 1500×1200 pixel image gives a 720×576 point page, which is 10×8 inches.
                string width=Number(bitmap.Width*72.0/150),height=Number(bitmap.Height*72.0/150);
                // The content stream scales the unit-square image XObject to fill the whole page.
                string content="q "+width+" 0 0 "+height+" 0 0 cm /Image1 Do Q\n";
                // CreateNew throws if the draft path already exists rather than overwriting it.
                using(FileStream fs=new FileStream(output,FileMode.CreateNew,FileAccess.Write)){
                    // offs[0] is a placeholder for object 0, the free entry, so offs[i] is the
                    // byte offset of object i.
                    WriteAscii(fs,"%PDF-1.4\n");var offs=new List<long>();offs.Add(0);
                    // Objects 1 to 3 are the catalog, the page tree and the single page, which
                    // refers to image object 4 and content object 5.
                    string[] objs={"<< /Type /Catalog /Pages 2 0 R >>","<< /Type /Pages /Kids [3 0 R] /Count 1 >>","<< /Type /Page /Parent 2 0 R /MediaBox [0 0 "+width+" "+height+"] /Resources << /XObject << /Image1 4 0 R >> >> /Contents 5 0 R >>"};
                    for(int i=0;i<objs.Length;i++){offs.Add(fs.Position);WriteAscii(fs,(i+1)+" 0 obj\n"+objs[i]+"\nendobj\n");}
                    // /Length is the byte count of the complete zlib stream, including its header
                    // and checksum.
                    offs.Add(fs.Position);WriteAscii(fs,"4 0 obj\n<< /Type /XObject /Subtype /Image /Width "+bitmap.Width+" /Height "+bitmap.Height+" /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /FlateDecode /Length "+image.Length+" >>\nstream\n");
                    fs.Write(image,0,image.Length);WriteAscii(fs,"\nendstream\nendobj\n");
                    offs.Add(fs.Position);WriteAscii(fs,"5 0 obj\n<< /Length "+Encoding.ASCII.GetByteCount(content)+" >>\nstream\n"+content+"endstream\nendobj\n");
                    // The table lists six entries: the free object 0 plus objects 1 to 5. Each
                    // entry is exactly 20 bytes, a 10-digit offset and ending in a space and a
                    // newline. The trailer's /Size 6 has to match.
                    long startXref=fs.Position;WriteAscii(fs,"xref\n0 6\n0000000000 65535 f \n");
                    for(int i=1;i<offs.Count;i++)WriteAscii(fs,offs[i].ToString("D10",CultureInfo.InvariantCulture)+" 00000 n \n");
                    WriteAscii(fs,"trailer\n<< /Size 6 /Root 1 0 R >>\nstartxref\n"+startXref+"\n%%EOF\n");
                }
            }
        }finally{if(File.Exists(png))File.Delete(png);}
    }

    /// <summary>
    /// Opens Explorer with the file or folder selected. Passing the item's full ID list with zero
    /// child items makes Explorer open the parent folder and select the item.
    /// </summary>
    static void Reveal(string result){
        string path=Path.GetFullPath(result);if(!File.Exists(path)&&!Directory.Exists(path))throw new FileNotFoundException("ไม่พบไฟล์ผลลัพธ์",path);
        IntPtr pidl;uint attrs;Marshal.ThrowExceptionForHR(SHParseDisplayName(path,IntPtr.Zero,out pidl,0,out attrs));
        // The ID list is freed even when Explorer cannot be opened.
        try{Marshal.ThrowExceptionForHR(SHOpenFolderAndSelectItems(pidl,0,IntPtr.Zero,0));}finally{Marshal.FreeCoTaskMem(pidl);}
    }
    /// <summary>
    /// Stores the result path under a random token, so the notification link carries only the token
    /// and not the path. Returns the token.
    /// </summary>
    static string SaveNotification(string result){
        Directory.CreateDirectory(StateRoot);string token=Guid.NewGuid().ToString("N");
        File.WriteAllText(Path.Combine(StateRoot,token+".path"),Path.GetFullPath(result),Encoding.UTF8);return token;
    }
    static void OpenNotification(string argument){Uri uri;if(!Uri.TryCreate(argument,UriKind.Absolute,out uri)||uri.Scheme!="fileconvert-result"||uri.Host!="open")throw new Exception("ลิงก์แจ้งเตือนไม่ถูกต้อง");string raw=uri.AbsolutePath.Trim('/');Guid id;if(!Guid.TryParseExact(raw,"N",out id))throw new Exception("รหัสแจ้งเตือนไม่ถูกต้อง");string pathFile=Path.Combine(StateRoot,id.ToString("N")+".path");if(!File.Exists(pathFile))throw new Exception("ไม่พบข้อมูลไฟล์ของแจ้งเตือนนี้");string itemsFile=Path.Combine(StateRoot,id.ToString("N")+".items");if(File.Exists(itemsFile))RevealMany(File.ReadAllLines(itemsFile,Encoding.UTF8));else Reveal(File.ReadAllText(pathFile,Encoding.UTF8));}
    /// <summary>
    /// Only the token goes on the PowerShell command line. A non-zero exit from the script surfaces
    /// as an exception from Execute.
    /// </summary>
    static void NotifyResult(string result){string token=SaveNotification(result);Execute(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"WindowsPowerShell","v1.0","powershell.exe"),"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File "+Quote(Path.Combine(CodeRoot,"NotifyResult.ps1"))+" -Token "+token);}

    /// <summary>
    /// Derives a fixed class ID for each menu command. A 32-bit hash of the format string (XOR each
    /// character, then multiply) is XORed into the first field, mode and DPI into the next two, and
    /// the remaining bytes are constant. The same inputs always give the same GUID, which lets
    /// Register delete entries it created earlier.
    /// </summary>
    static Guid MenuGuid(string fmt,int mode,int dpi){unchecked{uint h=2166136261; foreach(char c in fmt){h^=c;h*=16777619;} return new Guid((int)(0xb679465b^h),(short)(0xc237^mode),(short)(0x47c1^dpi),0xad,0xe4,0x71,0x9e,0x4a,0xbc,0x91,0x61);}}
    /// <summary>
    /// Registers, per user, a COM class whose in-process server is FileConvertShell-v32.dll under
    /// Root. Removal deletes the whole CLSID key and does not complain if it is already gone.
    /// </summary>
    static void RegisterMenuClass(Guid id,bool add){string path="Software\\Classes\\CLSID\\"+id.ToString("B");if(!add){Registry.CurrentUser.DeleteSubKeyTree(path,false);return;}using(RegistryKey k=Registry.CurrentUser.CreateSubKey(path+"\\InprocServer32")){k.SetValue("",Path.Combine(Root,"FileConvertShell-v32.dll"));k.SetValue("ThreadingModel","Apartment");}}
    /// <summary>
    /// Creates a menu verb backed by the class from MenuGuid. Mode 3 is chosen when the title
    /// contains DPI, which only the PDF page leaves do; every other leaf uses mode 1.
    /// </summary>
    static void AddLeaf(RegistryKey parent,string name,string title,string fmt,int dpi){using(RegistryKey k=parent.CreateSubKey(name)){k.SetValue("MUIVerb",title);k.SetValue("Icon",IconFor(fmt));k.SetValue("MultiSelectModel","Player");Guid g=MenuGuid(fmt,title.IndexOf("DPI")>=0?3:1,dpi);RegisterMenuClass(g,true);k.SetValue("ExplorerCommandHandler",g.ToString("B"));}}
    /// <summary>
    /// Installs or removes the per-user shell integration: the COM classes for each menu command,
    /// the fileconvert-result link protocol, and, on older builds, the classic cascading context
    /// menu.
    /// </summary>
    static void Register(bool add){
        // The 15 single-step commands are registered at 300, and the four PDF page commands (png
        // or jpg, at 300 or 600) with mode 3, matching the GUIDs AddLeaf produces.
        foreach(string fmt in new[]{"png","jpg","webp","bmp","tiff","pdf","mp4","mov","mkv","webm","mp3","wav","m4a","flac","ogg"})RegisterMenuClass(MenuGuid(fmt,1,300),add);
        foreach(string fmt in new[]{"png","jpg"})foreach(int dpi in new[]{300,600})RegisterMenuClass(MenuGuid(fmt,3,dpi),add);
        // The link protocol runs this executable with --open-result and the whole link, which Main
        // passes to OpenNotification.
        if(add){using(RegistryKey root=Registry.CurrentUser.CreateSubKey("Software\\Classes\\fileconvert-result")){root.SetValue("","URL:FileConvert conversion result");root.SetValue("URL Protocol","");using(RegistryKey command=root.CreateSubKey("shell\\open\\command"))command.SetValue("",Quote(Application.ExecutablePath)+" --open-result \"%1\"");}}else Registry.CurrentUser.DeleteSubKeyTree("Software\\Classes\\fileconvert-result",false);
        List<string> all=new List<string>();all.AddRange(Images);all.AddRange(Audio);all.AddRange(Video);all.Add(".pdf");
        // The registry's CurrentBuildNumber is preferred whenever it parses, because
        // Environment.OSVersion can report an older version to applications that lack a
        // compatibility manifest.
        int build=Environment.OSVersion.Version.Build;using(RegistryKey current=Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion")){int value;if(current!=null&&int.TryParse(Convert.ToString(current.GetValue("CurrentBuildNumber")),out value))build=value;}
        // Builds below 22000 are treated as pre-Windows 11 and get the classic cascading menu.
        bool legacy = build < 22000;
        // Old cascading entries are always deleted first, then rebuilt only when registering on a
        // legacy build. Submenu keys are named 00, 01 and so on, so entries keep the order Formats
        // returns; a dummy file name carries the extension into Formats. PDF gets a second menu
        // level with 300 and 600 DPI leaves.
        foreach(string ext in all){string root="Software\\Classes\\SystemFileAssociations\\"+ext+"\\shell\\FileConvert";Registry.CurrentUser.DeleteSubKeyTree(root,false);if(!add||!legacy)continue;using(RegistryKey k=Registry.CurrentUser.CreateSubKey(root)){k.SetValue("MUIVerb","แปลงไฟล์ด้วย File Convert");k.SetValue("Icon",Path.Combine(Root,"FileConvert.ico"));k.SetValue("MultiSelectModel","Player");k.SetValue("SubCommands","");using(RegistryKey sub=k.CreateSubKey("shell")){int i=0;foreach(string fmt in Formats("file"+ext)){string name=(i++).ToString("D2");if(ext==".pdf"){using(RegistryKey formatNode=sub.CreateSubKey(name)){formatNode.SetValue("MUIVerb",fmt.ToUpperInvariant());formatNode.SetValue("Icon",IconFor(fmt));formatNode.SetValue("SubCommands","");using(RegistryKey dpiNodes=formatNode.CreateSubKey("shell")){AddLeaf(dpiNodes,"00","300 DPI — คมชัด",fmt,300);AddLeaf(dpiNodes,"01","600 DPI — คมชัดพิเศษ",fmt,600);}}continue;}AddLeaf(sub,name,fmt.ToUpperInvariant(),fmt,300);}}}}
    }
    /// <summary>
    /// Dispatches on the first argument, and each mode returns 0 on success. Any exception is
    /// written to last-error.txt under Root, shown in a message box except in --convert mode, and
    /// gives exit code 1.
    /// </summary>
    [STAThread] static int Main(string[] args){
        Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
        try{
            // Writes the verified manifest as JSON to the given file; that is null when the
            // service reports that no update is available.
            if(args.Length==2&&args[0]=="--check-online"){File.WriteAllText(args[1],Json.Serialize(FetchManifest(CancellationToken.None)),Encoding.UTF8);return 0;}
            if(args.Length>0&&(args[0]=="--register"||args[0]=="--unregister")){Register(args[0]=="--register");return 0;}
            if(args.Length==2&&args[0]=="--open-result"){OpenNotification(args[1]);return 0;}
            if(args.Length==2&&args[0]=="--notify-result"){NotifyResult(Path.GetFullPath(args[1]));return 0;}
            if(args.Length==2&&args[0]=="--reveal"){Reveal(args[1]);return 0;}
            // --convert and --quick take a file and a target format, plus an optional DPI that
            // must be 300 or 600. PdfDpi is set before anything is converted. --quick converts
            // behind a tray icon; --convert converts directly with no window.
            if(args.Length>=3&&(args[0]=="--convert"||args[0]=="--quick")){if(args.Length>3){PdfDpi=int.Parse(args[3]);if(PdfDpi!=300&&PdfDpi!=600)throw new Exception("DPI ไม่รองรับ");}if(args[0]=="--quick")Application.Run(new QuickContext(args[1],args[2]));else ConvertFile(args[1],args[2]);return 0;}
            // HandleBatchArguments returns true only when it handled a batch mode; BatchExitCode
            // is set only by --batch, so --batch-ui and --batch-quick return 0.
            if(HandleBatchArguments(args))return BatchExitCode;
            // Any other arguments, including none, open the queue window with those arguments
            // taken as files; paths that do not exist are skipped by AddFiles.
            Application.Run(new FileConvert(args));return 0;
        }catch(Exception ex){File.WriteAllText(Path.Combine(Root,"last-error.txt"),ex.ToString());if(args.Length==0 || args[0]!="--convert")MessageBox.Show(ex.Message,"File Convert");return 1;}
    }

    /// <summary>
    /// Tray-only context for a single conversion. It converts on a worker thread and sends a
    /// notification, then keeps the tray icon so the result can still be opened, and exits five
    /// minutes (300000 ms) after finishing.
    /// </summary>
    class QuickContext : ApplicationContext{
        NotifyIcon tray;
        Timer timer;
        string result;
        /// <summary>
        /// Guards the dismiss menu item, so the context cannot be closed while the conversion is
        /// still running.
        /// </summary>
        bool finished;
        public QuickContext(string file,string fmt){
            tray=new NotifyIcon(){Icon=new Icon(FileConvert.IconFor(fmt)),Text="File Convert: กำลังแปลงไฟล์",Visible=true};
            ContextMenuStrip menu=new ContextMenuStrip();
            menu.Items.Add("เปิดตำแหน่งไฟล์",null,delegate{OpenResult();});
            menu.Items.Add("ปิดการแจ้งเตือน",null,delegate{ if(finished)ExitThread(); });
            tray.ContextMenuStrip=menu;
            tray.BalloonTipClicked+=delegate{OpenResult();};
            tray.DoubleClick+=delegate{OpenResult();};
            // A one-shot 100 ms timer starts the work from inside the message loop that
            // Application.Run begins after this constructor returns.
            Timer kickoff=new Timer();kickoff.Interval=100;
            kickoff.Tick+=async delegate{
                kickoff.Stop();kickoff.Dispose();
                try{
                    // ConvertFile runs on the thread pool so the tray icon keeps responding during
                    // long conversions.
                    result=await Task.Run(delegate{return FileConvert.ConvertFile(file,fmt);});
                    tray.Text="File Convert: แปลงสำเร็จ";
                    // If the notification fails, the error is saved under StateRoot and the user
                    // is told to double-click the tray icon, which still opens the result.
                    try{await Task.Run(delegate{FileConvert.NotifyResult(result);});}
                    catch(Exception notifyError){File.WriteAllText(Path.Combine(FileConvert.StateRoot,"notification-error.txt"),notifyError.ToString());MessageBox.Show("แปลงไฟล์สำเร็จ แต่ส่งแจ้งเตือนไม่สำเร็จ\nดับเบิลคลิกไอคอน FileConvert ในถาดระบบเพื่อเปิดไฟล์","File Convert");}
                }catch(Exception ex){MessageBox.Show(ex.Message,"File Convert: แปลงไม่สำเร็จ");}
                // finished is set whether or not the conversion succeeded. After a failure result
                // stays null, so OpenResult does nothing.
                finished=true;timer=new Timer();timer.Interval=300000;timer.Tick+=delegate{ExitThread();};timer.Start();
            };
            kickoff.Start();
        }
        /// <summary>
        /// Does nothing until a conversion has succeeded; errors from Explorer are shown instead of
        /// ending the context.
        /// </summary>
        void OpenResult(){if(result==null)return;try{FileConvert.Reveal(result);}catch(Exception e){MessageBox.Show(e.Message,"เปิดตำแหน่งไฟล์ไม่สำเร็จ");}}
        /// <summary>
        /// The icon is hidden before disposal so it does not linger in the notification area after
        /// exit.
        /// </summary>
        protected override void ExitThreadCore(){if(timer!=null){timer.Stop();timer.Dispose();}tray.Visible=false;tray.ContextMenuStrip.Dispose();tray.Icon.Dispose();tray.Dispose();base.ExitThreadCore();}
    }

    /// <summary>
    /// Success holds the output paths. Errors holds one line per failed file, the source path and
    /// the message separated by a tab.
    /// </summary>
    class BatchResult { public readonly List<string> Success=new List<string>(); public readonly List<string> Errors=new List<string>(); }
    /// <summary>
    /// Tray context for a batch. It converts every file in turn on a worker thread, sends one
    /// notification for all of them, and always removes the icon and exits, even on failure; the
    /// progress callback is a no-op.
    /// </summary>
    class QuickBatchContext:ApplicationContext{NotifyIcon tray;public QuickBatchContext(string[] files,string fmt){tray=new NotifyIcon(){Icon=new Icon(FileConvert.IconFor(fmt)),Text="File Convert: กำลังแปลง "+files.Length+" ไฟล์",Visible=true};Timer kickoff=new Timer();kickoff.Interval=100;kickoff.Tick+=async delegate{kickoff.Stop();kickoff.Dispose();try{BatchResult result=await Task.Run(delegate{return FileConvert.RunBatch(files,fmt,delegate{});});await Task.Run(delegate{FileConvert.NotifyBatch(result);});}catch(Exception e){MessageBox.Show(e.Message,"File Convert");}finally{tray.Visible=false;tray.Icon.Dispose();tray.Dispose();ExitThread();}};kickoff.Start();}}

    /// <summary>
    /// Intersects the target lists of all files, so a single format can apply to the whole queue,
    /// in the first file's order. For example, a .png and a .jpg share webp, bmp, tiff and pdf,
    /// while adding a .wav leaves nothing. Any unsupported file, or no files, gives an empty
    /// result.
    /// </summary>
    static string[] CommonFormats(IEnumerable<string> files){List<string> result=null;foreach(string file in files){if(Kind(file)=="")return new string[0];List<string> allowed=new List<string>(Formats(file));if(result==null)result=allowed;else result.RemoveAll(delegate(string format){return !allowed.Contains(format);});}return result==null?new string[0]:result.ToArray();}
    /// <summary>
    /// Converts the files one by one and carries on after a failure. Each file is reported through
    /// update when it starts, then with its output on success or its message on failure.
    /// </summary>
    static BatchResult RunBatch(string[] files,string fmt,Action<int,string,string> update){BatchResult result=new BatchResult();for(int i=0;i<files.Length;i++){if(update!=null)update(i,"กำลังแปลง",null);try{string output=ConvertFile(files[i],fmt);result.Success.Add(output);if(update!=null)update(i,"เสร็จแล้ว",output);}catch(Exception e){result.Errors.Add(files[i]+"\t"+e.Message);if(update!=null)update(i,"ไม่สำเร็จ",e.Message);}}return result;}
    /// <summary>
    /// Set only by the --batch mode: 1 when any file failed, otherwise 0.
    /// </summary>
    static int BatchExitCode;
    /// <summary>
    /// Throws with every error line when nothing succeeded. Otherwise it stores the first output as
    /// the token's .path, all outputs in .items, a summary line and any errors, then runs the
    /// notification script with the token.
    /// </summary>
    static void NotifyBatch(BatchResult result){if(result.Success.Count==0)throw new Exception("ไม่สามารถแปลงไฟล์ได้\n"+string.Join("\n",result.Errors.ToArray()));string token=SaveNotification(result.Success[0]);File.WriteAllLines(Path.Combine(StateRoot,token+".items"),result.Success.ToArray(),Encoding.UTF8);File.WriteAllText(Path.Combine(StateRoot,token+".summary"),"สำเร็จ "+result.Success.Count+" ไฟล์"+(result.Errors.Count>0?" • ไม่สำเร็จ "+result.Errors.Count+" ไฟล์":""),Encoding.UTF8);if(result.Errors.Count>0)File.WriteAllLines(Path.Combine(StateRoot,token+".errors.txt"),result.Errors.ToArray(),Encoding.UTF8);Execute(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"WindowsPowerShell","v1.0","powershell.exe"),"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File "+Quote(Path.Combine(CodeRoot,"NotifyResult.ps1"))+" -Token "+token);}
    /// <summary>
    /// Groups the results that still exist by folder, ignoring case, and opens each folder once
    /// with all of its items selected. Missing results are skipped, and an error is thrown only
    /// when none remain. The child array holds ILFindLastID pointers into the full lists, so only
    /// those lists, the array and the folder list are freed.
    /// </summary>
    static void RevealMany(string[] results){Dictionary<string,List<string>> folders=new Dictionary<string,List<string>>(StringComparer.OrdinalIgnoreCase);foreach(string result in results){string path=Path.GetFullPath(result);if(File.Exists(path)||Directory.Exists(path)){string folder=Path.GetDirectoryName(path);if(!folders.ContainsKey(folder))folders[folder]=new List<string>();folders[folder].Add(path);}}if(folders.Count==0)throw new FileNotFoundException("ไม่พบไฟล์ผลลัพธ์ อาจถูกย้ายหรือลบไปแล้ว");foreach(KeyValuePair<string,List<string>> group in folders){IntPtr folder;uint attrs;Marshal.ThrowExceptionForHR(SHParseDisplayName(group.Key,IntPtr.Zero,out folder,0,out attrs));List<IntPtr> items=new List<IntPtr>();IntPtr array=Marshal.AllocCoTaskMem(IntPtr.Size*group.Value.Count);try{for(int i=0;i<group.Value.Count;i++){IntPtr file;Marshal.ThrowExceptionForHR(SHParseDisplayName(group.Value[i],IntPtr.Zero,out file,0,out attrs));items.Add(file);Marshal.WriteIntPtr(array,i*IntPtr.Size,ILFindLastID(file));}Marshal.ThrowExceptionForHR(SHOpenFolderAndSelectItems(folder,(uint)group.Value.Count,array,0));Thread.Sleep(700);Marshal.ThrowExceptionForHR(SHOpenFolderAndSelectItems(folder,(uint)group.Value.Count,array,0));}finally{foreach(IntPtr item in items)Marshal.FreeCoTaskMem(item);Marshal.FreeCoTaskMem(array);Marshal.FreeCoTaskMem(folder);}}}

    /// <summary>
    /// With --list, the paths come from a UTF-16 file, one per line. The list file is deleted
    /// afterwards only when it lies under the temp folder and its name starts with fc-. Without
    /// --list, the remaining arguments are the files.
    /// </summary>
    static string[] ReadFiles(string[] args,int start){if(args.Length>start+1&&args[start]=="--list"){string list=Path.GetFullPath(args[start+1]);string[] files=File.ReadAllLines(list,Encoding.Unicode);string tempRoot=Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;if(list.StartsWith(tempRoot,StringComparison.OrdinalIgnoreCase)&&Path.GetFileName(list).StartsWith("fc-",StringComparison.OrdinalIgnoreCase))File.Delete(list);return files;}List<string> rest=new List<string>();for(int i=start;i<args.Length;i++)rest.Add(args[i]);return rest.ToArray();}
    /// <summary>
    /// --batch-ui opens the window with the given files. --batch and --batch-quick expect a format,
    /// a DPI and then files or --list, for example --batch jpg 300 a.png b.png. --batch writes
    /// success and error lines under StateRoot and sets BatchExitCode; --batch-quick runs behind a
    /// tray icon.
    /// </summary>
    static bool HandleBatchArguments(string[] args){if(args.Length==0)return false;if(args[0]=="--batch-ui"){Application.Run(new FileConvert(ReadFiles(args,1)));return true;}if(args[0]!="--batch"&&args[0]!="--batch-quick")return false;if(args.Length<4)throw new Exception("ไม่มีไฟล์ในคิวแปลง");PdfDpi=int.Parse(args[2]);if(PdfDpi!=300&&PdfDpi!=600)throw new Exception("DPI ไม่รองรับ");string[] files=ReadFiles(args,3);if(files.Length==0)throw new Exception("ไม่มีไฟล์ในคิวแปลง");if(args[0]=="--batch-quick"){Application.Run(new QuickBatchContext(files,args[1]));}else{BatchResult result=RunBatch(files,args[1],null);Directory.CreateDirectory(StateRoot);File.WriteAllLines(Path.Combine(StateRoot,"last-batch-success.txt"),result.Success.ToArray(),Encoding.UTF8);File.WriteAllLines(Path.Combine(StateRoot,"last-batch-errors.txt"),result.Errors.ToArray(),Encoding.UTF8);BatchExitCode=result.Errors.Count>0?1:0;}return true;}

    static Label LabelText(string text,int size,Color color,FontStyle style){return new Label{Text=text,ForeColor=color,Font=new Font("Segoe UI",size,style),AutoSize=true,Margin=Padding.Empty};}
    /// <summary>
    /// Primary buttons are filled blue with no border; secondary ones are white with a one-pixel
    /// border.
    /// </summary>
    static void StyleButton(Button button,string text,bool primary){button.Text=text;button.FlatStyle=FlatStyle.Flat;button.FlatAppearance.BorderSize=primary?0:1;button.FlatAppearance.BorderColor=Color.FromArgb(217,224,235);button.BackColor=primary?Blue:Color.White;button.ForeColor=primary?Color.White:Ink;button.Font=new Font("Segoe UI",10,FontStyle.Bold);button.Cursor=Cursors.Hand;button.Height=40;button.Width=130;button.Margin=new Padding(0,0,10,0);}

    /// <summary>
    /// Builds the queue window and then queues the given files. Nothing is converted until the run
    /// button is pressed.
    /// </summary>
    FileConvert(string[] files) {
        Text = "File Convert";Icon=new Icon(Path.Combine(Root,"FileConvert.ico"));Font = new Font("Segoe UI", 10);
        ForeColor = Ink; BackColor = Color.FromArgb(244,247,252);
        ClientSize = new Size(920, 680); MinimumSize = new Size(800, 620);
        StartPosition = FormStartPosition.CenterScreen; AutoScaleMode = AutoScaleMode.Dpi;
        DoubleBuffered = true;
        // The seven rows are the header, the action buttons, the queue (which takes all remaining
        // height), the settings, the run bar, the status line and the footer.
        TableLayoutPanel root = new TableLayoutPanel{Dock=DockStyle.Fill, Padding=new Padding(28,22,28,14), ColumnCount=1, RowCount=7};
        root.RowStyles.Add(new RowStyle(SizeType.Absolute,94)); root.RowStyles.Add(new RowStyle(SizeType.Absolute,50));
        root.RowStyles.Add(new RowStyle(SizeType.Percent,100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute,112));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute,52)); root.RowStyles.Add(new RowStyle(SizeType.Absolute,34));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute,28));
        Controls.Add(root);
        // AddOnlineMenu brings its menu strip to the front so it docks above the layout panel.
        AddOnlineMenu();
        Panel header = new Panel(){Dock=DockStyle.Fill};
        Label icon=new Label{Text="⇄",BackColor=Blue,ForeColor=Color.White,TextAlign=ContentAlignment.MiddleCenter,Font=new Font("Segoe UI",27,FontStyle.Bold),Size=new Size(60,60),Location=new Point(0,2)};
        header.Controls.Add(icon);
        header.Controls.Add(LabelText("File Convert",25,Ink,FontStyle.Bold));header.Controls[header.Controls.Count-1].Location=new Point(78,0);
        header.Controls.Add(LabelText("แปลงรูป วิดีโอ เสียง และ PDF ได้หลายไฟล์ในครั้งเดียว",10,Muted,FontStyle.Regular));header.Controls[header.Controls.Count-1].Location=new Point(80,48);
        root.Controls.Add(header,0,0);
        FlowLayoutPanel actions=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false};
        StyleButton(add,"+ เพิ่มไฟล์",true);StyleButton(remove,"ลบที่เลือก",false);StyleButton(clear,"ล้างคิว",false);
        actions.Controls.Add(add);actions.Controls.Add(remove);actions.Controls.Add(clear);
        summary.Text="ยังไม่มีไฟล์ในคิว";summary.AutoSize=true;summary.ForeColor=Muted;summary.Margin=new Padding(8,11,0,0);
        actions.Controls.Add(summary);
        root.Controls.Add(actions,0,1);
        queue.Dock=DockStyle.Fill;queue.View=View.Details;queue.FullRowSelect=true;queue.MultiSelect=true;queue.HideSelection=false;queue.BorderStyle=BorderStyle.None;queue.GridLines=false;queue.Font=new Font("Segoe UI",10);queue.BackColor=Color.White;
        ImageList icons=new ImageList(){ImageSize=new Size(32,32),ColorDepth=ColorDepth.Depth32Bit};
        // Each icon is copied into a new Bitmap so the PNG file is no longer held open once the
        // loaded image is disposed.
        foreach(string key in new[]{"image","audio","video","pdf"}){using(Image source=Image.FromFile(Path.Combine(Root,"Assets",key+".png")))icons.Images.Add(key,new Bitmap(source));}
        queue.SmallImageList=icons;
        // The third column is SubItems[2], which ConvertQueue updates with each file's state.
        queue.Columns.Add("ไฟล์ / ลากไฟล์มาวางที่นี่",430);queue.Columns.Add("ประเภท",120);queue.Columns.Add("สถานะ",220);queue.ShowItemToolTips=true;
        queue.AllowDrop = true;
        // Files are accepted only while no run is in progress and only when the drag carries a
        // file list.
        queue.DragEnter += delegate(object sender, DragEventArgs e) { e.Effect = busy ? DragDropEffects.None : e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None; };
        queue.DragDrop += delegate(object sender, DragEventArgs e) { if (!busy) AddFiles((string[])e.Data.GetData(DataFormats.FileDrop)); };
        // Tag holds an output path only after a successful conversion, so rows that have not been
        // converted do nothing on double-click.
        queue.DoubleClick += delegate { try { if (queue.SelectedItems.Count > 0 && queue.SelectedItems[0].Tag is string) Reveal((string)queue.SelectedItems[0].Tag); } catch (Exception e) { MessageBox.Show(e.Message, "File Convert"); } };
        queue.KeyDown+=delegate(object sender,KeyEventArgs e){if(e.KeyCode==Keys.Delete&&!busy)RemoveSelected();};
        root.Controls.Add(queue, 0, 2);
        Panel settings=new Panel{Dock=DockStyle.Fill,BackColor=Color.White,Margin=new Padding(0,14,0,10),Padding=new Padding(16)};
        settings.Controls.Add(LabelText("แปลงเป็น",10,Muted,FontStyle.Bold));settings.Controls[settings.Controls.Count-1].Location=new Point(16,12);
        format.DropDownStyle=ComboBoxStyle.DropDownList;format.Font=new Font("Segoe UI",12,FontStyle.Bold);format.SetBounds(16,39,215,32);
        settings.Controls.Add(format);
        settings.Controls.Add(LabelText("ความละเอียด PDF → รูป",10,Muted,FontStyle.Bold));settings.Controls[settings.Controls.Count-1].Location=new Point(255,12);
        dpiChoice.DropDownStyle=ComboBoxStyle.DropDownList;dpiChoice.Items.AddRange(new[]{"300 DPI · คมชัด","600 DPI · คมชัดพิเศษ"});dpiChoice.SelectedIndex=0;dpiChoice.SetBounds(255,39,230,32);
        settings.Controls.Add(dpiChoice);
        settings.Controls.Add(LabelText("บันทึกข้างต้นฉบับ\nไม่เขียนทับไฟล์เดิม",10,Muted,FontStyle.Regular));settings.Controls[settings.Controls.Count-1].Location=new Point(525,25);
        root.Controls.Add(settings,0,3);
        FlowLayoutPanel runActions=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false};
        StyleButton(run,"แปลงทั้งหมด",true);run.Width=250;runActions.Controls.Add(run);
        StyleButton(open,"เปิดผลลัพธ์",false);open.Width=160;open.Enabled=false;runActions.Controls.Add(open);
        progress.Width=300;progress.Height=12;progress.Margin=new Padding(18,14,0,0);
        runActions.Controls.Add(progress);
        root.Controls.Add(runActions,0,4);
        status.Dock=DockStyle.Fill;status.ForeColor=Muted;status.Text="เพิ่มไฟล์ หรือเลือกหลายไฟล์แล้วลากมาวางในคิว";
        root.Controls.Add(status,0,5);
        Label creator = LabelText("Powered by Arm Bravitec",10,Muted,FontStyle.Regular);
        creator.Dock = DockStyle.Fill;
        creator.TextAlign = ContentAlignment.MiddleCenter;
        root.Controls.Add(creator,0,6);
        add.Click+=delegate{using(OpenFileDialog d=new OpenFileDialog(){Title="เพิ่มไฟล์ในคิว",Multiselect=true,Filter="ไฟล์ที่รองรับ|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff;*.webp;*.mp4;*.mov;*.mkv;*.avi;*.webm;*.wmv;*.m4v;*.mpeg;*.mpg;*.mp3;*.wav;*.m4a;*.aac;*.flac;*.ogg;*.opus;*.wma;*.pdf|ทุกไฟล์|*.*"}){if(d.ShowDialog()==DialogResult.OK)AddFiles(d.FileNames);}};
        remove.Click+=delegate{RemoveSelected();};
        // Clearing both collections together keeps inputs aligned with the rows.
        clear.Click+=delegate{inputs.Clear();queue.Items.Clear();RefreshFormats();};
        open.Click+=delegate{try{RevealMany(outputs.ToArray());}catch(Exception e){MessageBox.Show(e.Message,"File Convert");}};
        run.Click += async delegate { await ConvertQueue(); };
        // Closing is refused while a run is in progress, because the background conversions would
        // otherwise outlive the window.
        FormClosing+=delegate(object sender,FormClosingEventArgs e){if(busy){e.Cancel=true;MessageBox.Show("กำลังแปลงไฟล์ กรุณารอให้คิวเสร็จก่อนปิด","File Convert");}};
        AddFiles(files);RefreshFormats();
    }
    /// <summary>
    /// Skips missing files and ones already queued, comparing full paths without regard to case.
    /// Unsupported files are still queued and marked, which makes CommonFormats return nothing and
    /// disables the run button until they are removed.
    /// </summary>
    void AddFiles(string[] files) {
        foreach (string file in files) {
            if (!File.Exists(file)) continue;
            string full = Path.GetFullPath(file);
            if (inputs.Exists(delegate(string f){return string.Equals(f, full, StringComparison.OrdinalIgnoreCase);})) continue;
            inputs.Add(full);
            string kind = Kind(full);
            var item = new ListViewItem(Path.GetFileName(full));
            item.SubItems.Add(kind == "image" ? "รูปภาพ" : kind == "audio" ? "เสียง" : kind == "video" ? "วิดีโอ" : kind == "pdf" ? "PDF" : "ไม่รองรับ");
            item.SubItems.Add(kind == "" ? "ไม่รองรับไฟล์นี้" : "รอแปลง");
            item.ToolTipText=full;
            // Unsupported files have an empty kind, which matches no image key, so their row shows
            // no icon.
            item.ImageKey=kind;
            queue.Items.Add(item);
        }
        RefreshFormats();
    }
    /// <summary>
    /// Walks backwards so each RemoveAt cannot shift indices still to be visited. The same index is
    /// removed from inputs and from the ListView to keep them aligned.
    /// </summary>
    void RemoveSelected() {
        for (int i = queue.Items.Count - 1; i >= 0; i--) if (queue.Items[i].Selected) { inputs.RemoveAt(i); queue.Items.RemoveAt(i); }
        RefreshFormats();
    }
    /// <summary>
    /// Rebuilds the format list from CommonFormats in upper case. The previous choice is kept when
    /// it is still offered, otherwise the first entry is selected. Run is enabled only with files
    /// queued, a common format and no run in progress.
    /// </summary>
    void RefreshFormats() {
        string old = format.Text;
        format.Items.Clear();
        foreach (string f in CommonFormats(inputs)) format.Items.Add(f.ToUpperInvariant());
        if (format.Items.Contains(old)) format.SelectedItem = old; else if (format.Items.Count > 0) format.SelectedIndex = 0;
        run.Enabled = inputs.Count > 0 && format.Items.Count > 0 && !busy;
        run.Text = "แปลงทั้งหมด (" + inputs.Count + ")";
        // The DPI choice only matters when at least one PDF is queued.
        dpiChoice.Enabled = inputs.Exists(delegate(string f) { return Kind(f) == "pdf"; });
        summary.Text = inputs.Count == 0 ? "ยังไม่มีไฟล์ในคิว" : inputs.Count + " ไฟล์ในคิว";
        if (inputs.Count > 0 && format.Items.Count == 0) status.Text = "ไฟล์ในคิวไม่มีรูปแบบปลายทางร่วมกัน กรุณาแยกคิวตามประเภทไฟล์";
        else status.Text = inputs.Count == 0 ? "เพิ่มไฟล์ หรือเลือกหลายไฟล์แล้วลากมาวางในคิว" : "พร้อมแปลง • แต่ละไฟล์จะได้ผลลัพธ์แยกกัน";
    }
    /// <summary>
    /// Converts each queued file to the chosen format, one at a time off the UI thread, and updates
    /// its row as it goes. Failures are logged and counted but do not stop the queue. Controls are
    /// disabled for the run and restored in finally.
    /// </summary>
    async Task ConvertQueue(){
        if(busy || format.SelectedIndex < 0)return;
        busy=true;run.Enabled=add.Enabled=remove.Enabled=clear.Enabled=format.Enabled=dpiChoice.Enabled=open.Enabled=false;outputs.Clear();progress.Maximum=Math.Max(1,inputs.Count);progress.Value=0;
        // PdfDpi is set from the combo before the first ConvertFile call; index 1 means 600,
        // anything else 300.
        PdfDpi=dpiChoice.SelectedIndex==1?600:300;
        // The combo shows upper-case labels, so lowering one gives the ConvertFile target; for
        // example, WEBP becomes webp.
        string target=format.Text.ToLowerInvariant();int failed=0;
        try{
        for(int i=0;i<inputs.Count;i++){
            // Tag is cleared first so a double-click cannot open an output left over from an
            // earlier run.
            var item=queue.Items[i];item.Tag=null;item.SubItems[2].Text="กำลังแปลง…";item.ForeColor=Blue;status.Text="กำลังแปลง "+(i+1)+"/"+inputs.Count+" • "+Path.GetFileName(inputs[i]);
            // Copied into a local so the lambda captures this iteration's path.
            string source=inputs[i];
            try{string output=await Task.Run(delegate{return ConvertFile(source,target);});outputs.Add(output);item.Tag=output;item.SubItems[2].Text="✓ เสร็จแล้ว";item.ForeColor=Color.FromArgb(24,137,91);}
            catch(Exception e){LogOnlineError(e);failed++;item.SubItems[2].Text="ไม่สำเร็จ";item.ToolTipText=e.Message;item.ForeColor=Color.FromArgb(201,60,70);}
            progress.Value=i+1;
        }
        status.Text="เสร็จแล้ว • สำเร็จ "+outputs.Count+" ไฟล์"+(failed>0?" • ไม่สำเร็จ "+failed+" ไฟล์ (ชี้ที่รายการเพื่อดูสาเหตุ)":" • ดับเบิลคลิกรายการเพื่อเปิดตำแหน่งไฟล์");
        }finally{
        // The queue cannot change during a run because its controls are disabled, so format.Items
        // still reflects it here.
        busy=false;add.Enabled=remove.Enabled=clear.Enabled=format.Enabled=true;dpiChoice.Enabled=inputs.Exists(delegate(string f){return Kind(f)=="pdf";});run.Enabled=format.Items.Count>0;open.Enabled=outputs.Count>0;
        }
    }

    /// <summary>
    /// The support folder is created on every access, so callers can write into it at once.
    /// </summary>
    static string OnlineRoot{get{string path=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"File Convert","support");Directory.CreateDirectory(path);return path;}}
    /// <summary>
    /// Replaces anything that looks like a drive-letter path, up to a line break or quote, with
    /// [local path], and masks values after password, authorization or token. For example,
    /// token=abc123 becomes token=[redacted], and D:\work\a.png becomes [local path].
    /// </summary>
    static string Redact(string value){value=Regex.Replace(value??"","(?i)(?:file:///)?[a-z]:[\\\\/][^\\r\\n\"']+","[local path]");return Regex.Replace(value,"(?i)(password|authorization|token)\\s*[:=]\\s*\\S+","$1=[redacted]");}
    /// <summary>
    /// Appends a UTC-timestamped, redacted entry, emptying the log first once it exceeds 150000
    /// bytes. Locking on the type serialises writers within this process. Every failure is
    /// swallowed, so logging cannot replace the error being handled.
    /// </summary>
    static void LogOnlineError(Exception error){try{string path=Path.Combine(OnlineRoot,"errors.log");lock(typeof(FileConvert)){if(File.Exists(path)&&new FileInfo(path).Length>150000)File.WriteAllText(path,"");File.AppendAllText(path,DateTime.UtcNow.ToString("o")+" "+Redact(error.ToString())+Environment.NewLine,Encoding.UTF8);}}catch{}}
    /// <summary>
    /// Throws unless the URL is absolute HTTPS on the service host and port, with no user info or
    /// fragment, and a path under the service base path.
    /// </summary>
    static void TrustedUrl(string url){Uri uri;Uri root=new Uri(ServiceUrl+"/");if(!Uri.TryCreate(url,UriKind.Absolute,out uri)||uri.Scheme!="https"||uri.Host!=root.Host||uri.Port!=root.Port||uri.UserInfo!=""||uri.Fragment!=""||!uri.AbsolutePath.StartsWith(root.AbsolutePath,StringComparison.Ordinal))throw new Exception("ปลายทางอัปเดตไม่ถูกต้อง");}
    /// <summary>
    /// Redirects are disabled, so a response cannot lead away from the URL that TrustedUrl checked.
    /// TLS 1.2 is added to the enabled protocols, and both timeouts are 45 seconds.
    /// </summary>
    static HttpWebRequest Request(string url){TrustedUrl(url);ServicePointManager.SecurityProtocol|=SecurityProtocolType.Tls12;HttpWebRequest request=(HttpWebRequest)WebRequest.Create(url);request.AllowAutoRedirect=false;request.Timeout=45000;request.ReadWriteTimeout=45000;request.UserAgent="FileConvert/"+OnlineVersion;request.Accept="application/json";return request;}
    /// <summary>
    /// Never asks for more than limit+1 bytes in total, so an oversize stream is detected without
    /// buffering much beyond the limit. For example, with limit 65536 it throws as soon as 65537
    /// bytes have arrived. Cancellation is checked after each read.
    /// </summary>
    static byte[] ReadLimited(Stream input,int limit,CancellationToken cancel){using(MemoryStream data=new MemoryStream()){byte[] buffer=new byte[65536];int count;while((count=input.Read(buffer,0,Math.Min(buffer.Length,limit+1-(int)data.Length)))>0){cancel.ThrowIfCancellationRequested();data.Write(buffer,0,count);if(data.Length>limit)throw new Exception("ข้อมูลมีขนาดเกินกำหนด");}return data.ToArray();}}
    /// <summary>
    /// Sends a GET by default, or a POST with the JSON body and three-minute timeouts when a body
    /// is given. Cancelling aborts the request. Only 200 or 202 responses are accepted, and
    /// responses are capped at 64 KiB before they are parsed.
    /// </summary>
    static Dictionary<string,object> GetJson(string url,CancellationToken cancel,byte[] body=null){HttpWebRequest request=Request(url);if(body!=null){request.Method="POST";request.ContentType="application/json; charset=utf-8";request.ContentLength=body.Length;request.Timeout=180000;request.ReadWriteTimeout=180000;}using(cancel.Register(request.Abort)){cancel.ThrowIfCancellationRequested();if(body!=null)using(Stream stream=request.GetRequestStream())stream.Write(body,0,body.Length);using(HttpWebResponse response=(HttpWebResponse)request.GetResponse()){if(response.StatusCode!=HttpStatusCode.OK&&response.StatusCode!=HttpStatusCode.Accepted)throw new Exception("เซิร์ฟเวอร์ยังไม่พร้อม");using(Stream input=response.GetResponseStream())return Json.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(ReadLimited(input,65536,cancel)));}}}
    /// <summary>
    /// Accepts only three dot-separated numbers of up to four digits with no leading zeros, such as
    /// 3.3.0 or 10.0.12; 03.1.0 and 1.2 are rejected. The resulting Version objects compare
    /// numerically, so 3.10.0 counts as newer than 3.9.0.
    /// </summary>
    static Version ParseVersion(string value){if(!Regex.IsMatch(value??"","^(0|[1-9]\\d{0,3})\\.(0|[1-9]\\d{0,3})\\.(0|[1-9]\\d{0,3})$"))throw new Exception("รูปแบบเวอร์ชันไม่ถูกต้อง");return new Version(value);}
    /// <summary>
    /// An envelope with available set to false means no update and returns null. Otherwise the
    /// base64 payload must be at most 32768 bytes and carry a valid RSA SHA-256 signature before it
    /// is parsed. Then the product, version, size (1024 to 536870912 bytes), lower-case 64-hex
    /// SHA-256, notes (up to 16000 characters) and download URL are all checked.
    /// </summary>
    static Dictionary<string,object> VerifyManifest(Dictionary<string,object> envelope){if(envelope.ContainsKey("available")&&envelope["available"] is bool&&!(bool)envelope["available"])return null;byte[] payload=Convert.FromBase64String((string)envelope["payload"]);byte[] signature=Convert.FromBase64String((string)envelope["signature"]);if(payload.Length>32768)throw new Exception("ข้อมูลอัปเดตมีขนาดเกินกำหนด");using(RSACryptoServiceProvider rsa=new RSACryptoServiceProvider()){rsa.PersistKeyInCsp=false;rsa.FromXmlString(UpdatePublicKey);if(!rsa.VerifyData(payload,CryptoConfig.MapNameToOID("SHA256"),signature))throw new Exception("ลายเซ็นอัปเดตไม่ถูกต้อง");}Dictionary<string,object> manifest=Json.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(payload));ParseVersion((string)manifest["version"]);long size=Convert.ToInt64(manifest["size"]);if((string)manifest["product"]!="calmedex-file-convert"||size<1024||size>536870912||!Regex.IsMatch((string)manifest["sha256"],"^[a-f0-9]{64}$")||!manifest.ContainsKey("notes")||!(manifest["notes"] is string)||((string)manifest["notes"]).Length>16000)throw new Exception("ข้อมูลอัปเดตไม่ถูกต้อง");TrustedUrl((string)manifest["url"]);return manifest;}
    static Dictionary<string,object> FetchManifest(CancellationToken token){return VerifyManifest(GetJson(ServiceUrl+"/api.php?action=manifest",token));}
    /// <summary>
    /// Streams the installer into a fresh GUID folder as download.part, hashing as it goes and
    /// reporting the percentage done; more bytes than the manifest size abort at once. Afterwards
    /// the length and SHA-256 must match exactly and the file must start with MZ before it is
    /// renamed to FileConvert-Setup.exe. The manifest size is at least 1024, so the percentage
    /// never divides by zero.
    /// </summary>
    static string DownloadUpdate(Dictionary<string,object> manifest,CancellationToken token,Action<int> progress){string folder=Path.Combine(OnlineRoot,"updates",Guid.NewGuid().ToString("N"));Directory.CreateDirectory(folder);string partial=Path.Combine(folder,"download.part"),final=Path.Combine(folder,"FileConvert-Setup.exe");HttpWebRequest request=Request((string)manifest["url"]);try{long total=0,expected=Convert.ToInt64(manifest["size"]);using(token.Register(request.Abort))using(HttpWebResponse response=(HttpWebResponse)request.GetResponse()){if(response.StatusCode!=HttpStatusCode.OK)throw new Exception("ดาวน์โหลดไม่สำเร็จ");using(Stream input=response.GetResponseStream())using(FileStream output=File.Create(partial))using(SHA256 sha=SHA256.Create()){byte[] buffer=new byte[262144];int read;while((read=input.Read(buffer,0,buffer.Length))>0){token.ThrowIfCancellationRequested();total+=read;if(total>expected)throw new Exception("ขนาดไฟล์อัปเดตไม่ตรง");output.Write(buffer,0,read);sha.TransformBlock(buffer,0,read,null,0);progress((int)(total*100/expected));}sha.TransformFinalBlock(new byte[0],0,0);string actual=BitConverter.ToString(sha.Hash).Replace("-","").ToLowerInvariant();if(total!=expected||actual!=(string)manifest["sha256"])throw new Exception("ไฟล์อัปเดตไม่สมบูรณ์ กรุณาดาวน์โหลดใหม่");}}token.ThrowIfCancellationRequested();using(FileStream exe=File.OpenRead(partial)){if(exe.ReadByte()!='M'||exe.ReadByte()!='Z')throw new Exception("ไฟล์อัปเดตไม่ใช่ EXE");}File.Move(partial,final);return final;}catch{if(File.Exists(partial))File.Delete(partial);throw;}}

    /// <summary>
    /// A missing or unreadable preferences file gives an empty dictionary, so callers need no error
    /// handling.
    /// </summary>
    static Dictionary<string,object> Preferences(){try{return Json.Deserialize<Dictionary<string,object>>(File.ReadAllText(Path.Combine(OnlineRoot,"preferences.json")));}catch{return new Dictionary<string,object>();}}
    /// <summary>
    /// Read-modify-write of the whole file, so other stored preferences are kept.
    /// </summary>
    static void Preference(string name,object value){var data=Preferences();data[name]=value;File.WriteAllText(Path.Combine(OnlineRoot,"preferences.json"),Json.Serialize(data),Encoding.UTF8);}
    /// <summary>
    /// Builds the help menu: manual update check, the auto-check toggle (saved as soon as it
    /// changes), problem report and about box. The version label is shown in the strip itself.
    /// </summary>
    void AddOnlineMenu(){MenuStrip menu=new MenuStrip(){BackColor=Color.White,ForeColor=Ink,Font=new Font("Segoe UI",10)};ToolStripMenuItem help=new ToolStripMenuItem("ช่วยเหลือและอัปเดต");ToolStripMenuItem update=new ToolStripMenuItem("ตรวจสอบอัปเดต…");update.Click+=async delegate{await CheckOnlineUpdates(false);};help.DropDownItems.Add(update);ToolStripMenuItem auto=new ToolStripMenuItem("ตรวจอัปเดตเมื่อเปิดแอป"){CheckOnClick=true};var prefs=Preferences();auto.Checked=prefs.ContainsKey("autoCheck")&&Equals(prefs["autoCheck"],true);auto.CheckedChanged+=delegate{Preference("autoCheck",auto.Checked);};help.DropDownItems.Add(auto);help.DropDownItems.Add(new ToolStripSeparator());ToolStripMenuItem report=new ToolStripMenuItem("แจ้งปัญหา / เสนอแนะ…");report.Click+=delegate{ShowReport();};help.DropDownItems.Add(report);ToolStripMenuItem about=new ToolStripMenuItem("เกี่ยวกับ File Convert…");about.Click+=delegate{MessageBox.Show(this,"File Convert "+OnlineVersion+"\nWindows 10 เวอร์ชัน 2004 ขึ้นไป / Windows 11 (64 บิต)\n\nแปลงไฟล์ในเครื่อง • ไม่ส่งไฟล์ต้นฉบับอัตโนมัติ\nอัปเดตผ่านการตรวจลายเซ็นและ SHA-256\n\nPowered by Arm Bravitec","เกี่ยวกับ File Convert",MessageBoxButtons.OK,MessageBoxIcon.Information);};help.DropDownItems.Add(about);menu.Items.Add(help);menu.Items.Add(new ToolStripLabel("File Convert "+OnlineVersion));Controls.Add(menu);MainMenuStrip=menu;menu.BringToFront();
 // The automatic check runs silently only when auto-check is on and no stored snoozeUntil lies in
 // the future. Choosing remind later pushes snoozeUntil one day ahead.
 this.Shown += async delegate { DateTime snoozeUntil;if(auto.Checked&&!(prefs.ContainsKey("snoozeUntil")&&DateTime.TryParse(Convert.ToString(prefs["snoozeUntil"]),out snoozeUntil)&&snoozeUntil.ToUniversalTime()>DateTime.UtcNow))await CheckOnlineUpdates(true);};}
    /// <summary>
    /// Fetches the manifest inside a cancellable dialog and stops if that fails or is cancelled. A
    /// newer version opens a notes dialog; remind later snoozes for a day. Otherwise the installer
    /// is downloaded with progress and launched after confirmation, unless a run is in progress. In
    /// silent mode, an up-to-date result or a failure outside the dialogs shows nothing.
    /// </summary>
    async Task CheckOnlineUpdates(bool silent){if(checkingOnline)return;checkingOnline=true;try{Dictionary<string,object> manifest=null;using(OnlineWork work=new OnlineWork("ตรวจสอบอัปเดต",false)){await work.Run(this,async delegate(CancellationToken token,Action<int> progress){manifest=await Task.Run(delegate{return FetchManifest(token);});});if(!work.Succeeded)return;}if(manifest==null||ParseVersion((string)manifest["version"])<=ParseVersion(OnlineVersion)){if(!silent)MessageBox.Show(this,"คุณใช้ File Convert รุ่นล่าสุดแล้ว ("+OnlineVersion+")","อัปเดต");return;}using(Form dialog=new Form(){Text="File Convert • มีอัปเดตใหม่",Size=new Size(560,450),StartPosition=FormStartPosition.CenterParent,Font=Font,BackColor=BackColor,MinimizeBox=false,MaximizeBox=false}){TableLayoutPanel panel=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(22),RowCount=4,ColumnCount=1};panel.RowStyles.Add(new RowStyle(SizeType.Absolute,55f));panel.RowStyles.Add(new RowStyle(SizeType.Percent,100f));panel.RowStyles.Add(new RowStyle(SizeType.Absolute,32f));panel.RowStyles.Add(new RowStyle(SizeType.Absolute,48f));dialog.Controls.Add(panel);panel.Controls.Add(new Label{Text="รุ่น "+OnlineVersion+" → "+manifest["version"],Dock=DockStyle.Fill,Font=new Font(Font.FontFamily,17,FontStyle.Bold)},0,0);panel.Controls.Add(new TextBox{Text=((string)manifest["notes"]).Replace("\n",Environment.NewLine),Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Dock=DockStyle.Fill,BackColor=Color.White},0,1);panel.Controls.Add(new Label{Text="ดาวน์โหลด "+(Convert.ToInt64(manifest["size"])/1048576.0).ToString("F1")+" MB • ตรวจสอบความสมบูรณ์ก่อนติดตั้ง",Dock=DockStyle.Fill},0,2);FlowLayoutPanel actions=new FlowLayoutPanel{Dock=DockStyle.Fill};Button download=new Button{Text="ดาวน์โหลดและติดตั้ง",Width=210,Height=38,DialogResult=DialogResult.OK},later=new Button{Text="เตือนภายหลัง",Width=150,Height=38,DialogResult=DialogResult.Cancel};actions.Controls.AddRange(new Control[]{download,later});panel.Controls.Add(actions,0,3);dialog.AcceptButton=download;dialog.CancelButton=later;if(dialog.ShowDialog(this)!=DialogResult.OK){Preference("snoozeUntil",DateTime.UtcNow.AddDays(1).ToString("o"));return;}}string installer=null;using(OnlineWork downloadWork=new OnlineWork("ดาวน์โหลดอัปเดต",true)){await downloadWork.Run(this,async delegate(CancellationToken token,Action<int> progress){installer=await Task.Run(delegate{return DownloadUpdate(manifest,token,progress);});});if(!downloadWork.Succeeded)return;}if(busy){MessageBox.Show(this,"ดาวน์โหลดแล้ว กรุณารอแปลงไฟล์ให้เสร็จ แล้วกดตรวจอัปเดตอีกครั้ง","File Convert");return;}if(MessageBox.Show(this,"ดาวน์โหลดและตรวจสอบสำเร็จ\nปิด File Convert แล้วเปิดตัวติดตั้งอัปเดตตอนนี้หรือไม่?","ติดตั้งอัปเดต",MessageBoxButtons.OKCancel,MessageBoxIcon.Question)==DialogResult.OK){LaunchUpdate(installer);Close();}}catch(Exception error){LogOnlineError(error);if(!silent)MessageBox.Show(this,"ตรวจอัปเดตไม่สำเร็จ\n"+error.Message,"File Convert",MessageBoxButtons.OK,MessageBoxIcon.Warning);}finally{checkingOnline=false;}}
    /// <summary>
    /// Writes a PowerShell script beside the installer that waits for this process to exit and then
    /// starts the installer. The path goes in single quotes with embedded quotes doubled, as
    /// PowerShell requires. The script is saved as UTF-8 with a byte-order mark so Windows
    /// PowerShell reads non-ASCII paths correctly.
    /// </summary>
    static void LaunchUpdate(string installer){string script=Path.Combine(Path.GetDirectoryName(installer),"InstallAfterExit.ps1");string quoted="'"+installer.Replace("'","''")+"'";File.WriteAllText(script,"$ErrorActionPreference='Stop'\r\nWait-Process -Id "+Process.GetCurrentProcess().Id+" -ErrorAction SilentlyContinue\r\nStart-Process -FilePath "+quoted+"\r\n",new UTF8Encoding(true));Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"WindowsPowerShell","v1.0","powershell.exe"),"-NoProfile -WindowStyle Hidden -ExecutionPolicy Bypass -File "+Quote(script)){UseShellExecute=false,CreateNoWindow=true});}

    /// <summary>
    /// Compared without regard to case, so .JPG and .jpg are both accepted.
    /// </summary>
    static readonly HashSet<string> ReportExtensions=new HashSet<string>(StringComparer.OrdinalIgnoreCase){".jpg",".jpeg",".png",".gif",".webp",".bmp",".mp4",".mov",".m4v",".webm",".avi",".mkv"};
    /// <summary>
    /// Allows at most five attachments, each of which must exist, be non-empty and have an allowed
    /// extension, with 15728640 bytes (15 MiB) in total.
    /// </summary>
    static void ValidateAttachments(string[] paths){long total=0;if(paths.Length>5)throw new Exception("แนบได้สูงสุด 5 ไฟล์");foreach(string file in paths){FileInfo info=new FileInfo(file);if(!info.Exists||!ReportExtensions.Contains(info.Extension)||info.Length==0)throw new Exception("กรุณาเลือกไฟล์รูปหรือวิดีโอที่รองรับ");total+=info.Length;}if(total>15728640)throw new Exception("ไฟล์แนบรวมต้องไม่เกิน 15 MB");}
    /// <summary>
    /// Re-checks the attachments and the description length. It then collects the Windows build,
    /// architecture, processor count and runtime version; the redacted last 120000 bytes of the
    /// error log if requested, opened with ReadWrite sharing so the logger can keep writing; and
    /// each attachment in base64. Sizes are checked again while reading, because files can change
    /// after validation.
    /// </summary>
    static Dictionary<string,object> MakeReport(string description,string contact,bool logs,string[] paths,CancellationToken token){ValidateAttachments(paths);if(description.Trim().Length<3||description.Length>3000)throw new Exception("กรุณาอธิบายปัญหา 3–3,000 ตัวอักษร");Dictionary<string,object> system=new Dictionary<string,object>();using(RegistryKey k=Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion"))system["windows_build"]=k==null?"unknown":k.GetValue("CurrentBuildNumber");system["architecture"]=Environment.Is64BitOperatingSystem?"x64":"x86";system["logical_processors"]=Environment.ProcessorCount;system["framework"]=Environment.Version.ToString();Dictionary<string,object> report=new Dictionary<string,object>{{"schema_version",1},{"app_version",OnlineVersion},{"description",description.Trim()},{"contact",contact.Trim()},{"created_at_utc",DateTime.UtcNow.ToString("o")},{"system",system}};Dictionary<string,object> logsData=new Dictionary<string,object>();string log=Path.Combine(OnlineRoot,"errors.log");if(logs&&File.Exists(log))using(FileStream s=File.Open(log,FileMode.Open,FileAccess.Read,FileShare.ReadWrite)){s.Seek(Math.Max(0,s.Length-120000),SeekOrigin.Begin);logsData["errors.log"]=Redact(Encoding.UTF8.GetString(ReadLimited(s,120000,token)));}report["logs"]=logsData;List<object> files=new List<object>();long total=0;foreach(string path in paths){token.ThrowIfCancellationRequested();byte[] bytes;using(FileStream s=File.OpenRead(path))bytes=ReadLimited(s,15728640,token);total+=bytes.Length;if(total>15728640)throw new Exception("ไฟล์แนบมีขนาดใหญ่เกิน 15 MB");files.Add(new Dictionary<string,object>{{"name",Path.GetFileName(path)},{"data",Convert.ToBase64String(bytes)}});}report["attachments"]=files;return report;}
    /// <summary>
    /// Checks the input before sending: a description of at least three characters, an optional
    /// contact that MailAddress must parse, and valid attachments. The values are copied before the
    /// background work starts. The serialized report is capped at 23068672 bytes (22 MiB), and the
    /// server must answer with ok set to true. files and the list box are kept index-aligned for
    /// removal.
    /// </summary>
    void ShowReport(){using(Form dialog=new Form(){Text="File Convert • แจ้งปัญหา / เสนอแนะ",Size=new Size(650,710),MinimumSize=new Size(590,640),StartPosition=FormStartPosition.CenterParent,Font=Font,BackColor=BackColor}){TableLayoutPanel panel=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(24),ColumnCount=1,RowCount=9};foreach(int height in new[]{44,28,135,32,38,36,100,48,50})panel.RowStyles.Add(new RowStyle(SizeType.Absolute,height));dialog.Controls.Add(panel);panel.Controls.Add(new Label{Text="แจ้งปัญหา / เสนอแนะ",Font=new Font(Font.FontFamily,19,FontStyle.Bold),Dock=DockStyle.Fill},0,0);panel.Controls.Add(new Label{Text="พบปัญหาอะไร และเกิดขึ้นเมื่อทำขั้นตอนไหน?",Dock=DockStyle.Fill},0,1);TextBox description=new TextBox{Multiline=true,Dock=DockStyle.Fill,MaxLength=3000,ScrollBars=ScrollBars.Vertical};panel.Controls.Add(description,0,2);panel.Controls.Add(new Label{Text="อีเมลติดต่อกลับ (ไม่บังคับ)",Dock=DockStyle.Fill},0,3);TextBox contact=new TextBox{Dock=DockStyle.Fill,MaxLength=254};panel.Controls.Add(contact,0,4);List<string> files=new List<string>();ListBox list=new ListBox{Dock=DockStyle.Fill,HorizontalScrollbar=true};FlowLayoutPanel attach=new FlowLayoutPanel{Dock=DockStyle.Fill};Button addFile=new Button{Text="แนบรูป / วิดีโอ",Width=155},removeFile=new Button{Text="ลบไฟล์ที่เลือก",Width=140};attach.Controls.AddRange(new Control[]{addFile,removeFile});panel.Controls.Add(attach,0,5);panel.Controls.Add(list,0,6);addFile.Click+=delegate{using(OpenFileDialog open=new OpenFileDialog(){Multiselect=true,Filter="รูปและวิดีโอ|*.jpg;*.jpeg;*.png;*.gif;*.webp;*.bmp;*.mp4;*.mov;*.m4v;*.webm;*.avi;*.mkv"})if(open.ShowDialog(dialog)==DialogResult.OK){List<string> added=new List<string>(files);foreach(string path in open.FileNames)if(!added.Contains(path))added.Add(path);try{ValidateAttachments(added.ToArray());files=added;list.Items.Clear();foreach(string path in files)list.Items.Add(Path.GetFileName(path)+" • "+(new FileInfo(path).Length/1048576.0).ToString("F2")+" MB");}catch(Exception e){MessageBox.Show(dialog,e.Message,"ไฟล์แนบ");}}};removeFile.Click+=delegate{int selected=list.SelectedIndex;if(selected>=0){files.RemoveAt(selected);list.Items.RemoveAt(selected);}};CheckBox include=new CheckBox{Text="แนบบันทึกข้อผิดพลาด (ไม่ส่งไฟล์ต้นฉบับอัตโนมัติ)",Dock=DockStyle.Fill,Checked=false};panel.Controls.Add(include,0,7);Button send=new Button{Text="ส่งรายงาน",Height=40,Width=150,BackColor=Blue,ForeColor=Color.White,FlatStyle=FlatStyle.Flat};panel.Controls.Add(send,0,8);Label note=new Label{Text="แนบได้ 5 ไฟล์ รวม 15 MB • ส่งเฉพาะข้อความ ไฟล์ที่เลือก และข้อมูล Windows/รุ่นแอป",Dock=DockStyle.Bottom,Height=42,Padding=new Padding(24,0,20,0),ForeColor=Muted};dialog.Controls.Add(note);note.BringToFront();send.Click+=async delegate{try{if(description.Text.Trim().Length<3)throw new Exception("กรุณาอธิบายปัญหาอย่างน้อย 3 ตัวอักษร");if(contact.Text.Trim()!=""){new MailAddress(contact.Text.Trim());}ValidateAttachments(files.ToArray());}catch(Exception e){MessageBox.Show(dialog,e.Message,"ตรวจข้อมูล");return;}string text=description.Text,email=contact.Text;bool logs=include.Checked;string[] selected=files.ToArray();send.Enabled=false;Dictionary<string,object> response=null;using(OnlineWork work=new OnlineWork("ส่งรายงาน",false)){await work.Run(dialog,async delegate(CancellationToken token,Action<int> progress){response=await Task.Run(delegate{Dictionary<string,object> report=MakeReport(text,email,logs,selected,token);byte[] data=Encoding.UTF8.GetBytes(Json.Serialize(report));if(data.Length>23068672)throw new Exception("รายงานมีขนาดเกินกำหนด");Dictionary<string,object> result=GetJson(ServiceUrl+"/api.php?action=report",token,data);if(!result.ContainsKey("ok")||!Equals(result["ok"],true))throw new Exception("เซิร์ฟเวอร์ยังไม่รับรายงาน");return result;});});if(work.Succeeded){MessageBox.Show(dialog,"รับรายงานแล้ว\nรหัส: "+response["id"],"ขอบคุณสำหรับรายงาน",MessageBoxButtons.OK,MessageBoxIcon.Information);dialog.Close();}}send.Enabled=true;};dialog.ShowDialog(this);}}

    /// <summary>
    /// Modal progress dialog that runs one async job and reports through Succeeded whether it
    /// finished without error or cancellation. Closing the dialog or pressing cancel only requests
    /// cancellation; the dialog closes itself once the job ends.
    /// </summary>
    class OnlineWork : Form{
        readonly CancellationTokenSource cancel=new CancellationTokenSource();
        readonly Label label=new Label();
        readonly ProgressBar bar=new ProgressBar();
        readonly Button stop=new Button();
        bool done;
        public bool Succeeded;
        /// <summary>
        /// Closing is refused until the job has ended, and a close attempt is turned into a
        /// cancellation request.
        /// </summary>
        public OnlineWork(string title,bool determinate){Text=title;ClientSize=new Size(480,155);StartPosition=FormStartPosition.CenterParent;Font=new Font("Segoe UI",10);FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;MinimizeBox=false;BackColor=Color.FromArgb(244,247,252);label.Text=title+"…";label.SetBounds(22,18,430,40);bar.SetBounds(22,65,430,16);bar.Style=determinate?ProgressBarStyle.Continuous:ProgressBarStyle.Marquee;stop.Text="ยกเลิก";stop.SetBounds(342,100,110,34);stop.Click+=delegate{cancel.Cancel();label.Text="กำลังยกเลิก…";stop.Enabled=false;};Controls.AddRange(new Control[]{label,bar,stop});FormClosing+=delegate(object s,FormClosingEventArgs e){if(!done){e.Cancel=true;cancel.Cancel();label.Text="กำลังยกเลิก…";}};}
        /// <summary>
        /// The job starts when the dialog is shown, so ShowDialog returns only after it has
        /// finished, and the returned task is by then complete. Progress updates are marshalled to
        /// the UI thread and clamped to 0–100. A cancellation requested after the job finishes
        /// still leaves Succeeded false. Errors are logged and shown unless the job was cancelled.
        /// </summary>
        public Task Run(IWin32Window owner,Func<CancellationToken,Action<int>,Task> action){TaskCompletionSource<bool> finish=new TaskCompletionSource<bool>();Shown+=async delegate{try{await action(cancel.Token,delegate(int n){if(!IsDisposed&&IsHandleCreated)BeginInvoke((Action)delegate{if(!IsDisposed)bar.Value=Math.Max(0,Math.Min(100,n));});});cancel.Token.ThrowIfCancellationRequested();Succeeded=true;}catch(Exception e){if(!cancel.IsCancellationRequested){LogOnlineError(e);MessageBox.Show(this,"เชื่อมต่อไม่สำเร็จ กรุณาลองใหม่\n"+e.Message,"File Convert",MessageBoxButtons.OK,MessageBoxIcon.Warning);}}finally{done=true;Close();finish.TrySetResult(true);}};ShowDialog(owner);return finish.Task;}
        /// <summary>
        /// The token source is disposed with the dialog, so the dialog is not reused after a run.
        /// </summary>
        protected override void Dispose(bool disposing){if(disposing)cancel.Dispose();base.Dispose(disposing);}
    }
}
