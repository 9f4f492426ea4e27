/*
 * Updates a local copy of an application from a remote file list and then starts it. Main can take
 * the server base address from its first argument and calls Initial. Initial checks free space on
 * the drive that holds LocalDir, then downloads update.xml and deserializes it into myFile entries
 * through GetXml. It passes those entries to CheckFilesMd5, which hashes every non-hidden local
 * file and uses DownloadFile to fetch each listed entry whose MD5 matches none of them. Host,
 * LocalDir and the shared HttpClient are static state used by every step, so Host must be set
 * before Initial runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Xml.Serialization;
using System.Linq;

namespace BelroRio
{
    /// <summary>
    /// One entry of the remote list. XmlSerializer reads each property from an XML attribute, so
    /// update.xml holds an ArrayOfMyFile root with myFile elements carrying Name, MD5, Size, Dir
    /// and Version attributes.
    /// </summary>
    [Serializable]
    public class myFile
    {
        [XmlAttribute]
        public string Name { get; set; }
        [XmlAttribute]
        public string MD5 { get; set; }
        [XmlAttribute]
        public long Size { get; set; }
        /// <summary>
        /// Subfolder relative to the install root; CheckFilesMd5 treats null or empty as the root
        /// itself.
        /// </summary>
        [XmlAttribute]
        public string Dir { get; set; }
        [XmlAttribute]
        public string Version { get; set; }
    }
    class Program
    {
        static void Main(string[] args)
        {
            // The argument is joined directly to file names, as in Host + "update.xml", so it
            // needs a trailing slash.
            if (args.Length > 0) Host = args[0];
            Console.WriteLine("正在读取.....");
            // On failure the console waits for Enter so the message stays readable; on success the
            // process ends after launching the application.
            if (!Initial())
            {
                Console.ReadLine();
            }
        }


        //设置访问的主机域名
        public static string Host = "https://downloads.example/clickonce/adtpword_win/";
        //应用安装文件路径
        public static string LocalDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Galvenia\\GalveniaWord_Windows");
        public static bool Initial()
        {
            try
            {

                // The first character of LocalDir is its drive letter, for example "C", which
                // GetHardDiskFreeSpace turns into "C:\".
                var freeMegabytes = GetHardDiskFreeSpace(LocalDir.First().ToString());
                if (freeMegabytes < 50)
                {
                    Console.WriteLine("您的硬盘空间不足,系统盘至少需要50MB空间");
                    return false;
                }
                var xml_files = GetXml(Host + "update.xml");
                // This entry is used only for the version message; CheckFilesMd5 compares the
                // whole list.
                var galveniaExefile = xml_files.FirstOrDefault(p => p.Name == "Galvenia_Windows.exe");
                Console.WriteLine("已载入版本：" + galveniaExefile.Version.ToString());
                CheckFilesMd5(xml_files);
                Console.WriteLine("完成");
                // Download errors are caught and printed inside CheckFilesMd5, so the launch still
                // runs after them.
                System.Diagnostics.Process.Start(LocalDir + "\\Galvenia_Windows.exe");
                return true;

            }
            catch (Exception ex)
            {
                Console.WriteLine("错误：" + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// One client is shared by GetXml and DownloadFile, and every call blocks on .Result.
        /// </summary>
        private static HttpClient client = new HttpClient();

        /// <summary>
        /// Returns null for a non-success status instead of throwing.
        /// </summary>
        private static List<myFile> GetXml(string web_path)
        {
            var result = client.GetAsync(web_path).Result;
            if (result.IsSuccessStatusCode)
            {
                var stream = result.Content.ReadAsStreamAsync().Result;
                var sr = new XmlSerializer(typeof(List<myFile>));
                var files = sr.Deserialize(stream) as List<myFile>;
                return files;
            }
            return null;
        }



        /// <summary>
        /// 比较本地文件和远程文件的MD5值，补全本地文件
        /// </summary>
        private static void CheckFilesMd5(List<myFile> files)
        {
            if (!Directory.Exists(LocalDir))
            {
                Directory.CreateDirectory(LocalDir);
            }
            //category files md5
            var dict = new Dictionary<string, myFile>(100);
            // The dictionary is keyed by content hash, not path. A remote entry counts as present
            // if any local file under LocalDir has the same bytes, whatever its name or folder.
            var localFiles = Directory.GetFiles(LocalDir, "*", SearchOption.AllDirectories);
            foreach (var file in localFiles)
            {
                var newFile = new myFile();
                var fi = new FileInfo(file);
                if ((fi.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden)
                {
                    continue;
                }
                var md5 = GetMD5HashFromFile(file);
                newFile.Name = fi.Name;
                newFile.MD5 = md5;
                newFile.Size = fi.Length;
                // The LocalDir prefix is removed, so a file in LocalDir\lib gets Dir "\lib".
                newFile.Dir = Path.GetDirectoryName(file).Replace(LocalDir, "");
                dict[md5] = newFile;
            }
            // i counts every list entry, not only downloads, so the third entry of ten reports
            // 3/10.
            int i = 0;
            foreach (var file in files)
            {
                i++;
                if (!dict.ContainsKey(file.MD5))
                {
                    try
                    {
                        // Forward slashes are used and Dir is skipped when empty; Dir "lib" with
                        // Name "a.dll" gives Host + "lib/a.dll".
                        string remotePath = Host + (!string.IsNullOrEmpty(file.Dir) ? (file.Dir + "/") : null) + file.Name;
                        string localPath = LocalDir + "\\";
                        if (file.Dir != null)
                        {
                            localPath += file.Dir + "\\";
                        }
                        localPath += file.Name;
                        DownloadFile(remotePath, localPath);
                        Console.WriteLine(string.Format("已加载增量{0}/{1}", i, files.Count));
                        continue;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("安装过程中发生错误：" + ex.Message);
                    }
                }
            }
        }

        public static string GetMD5HashFromFile(string fileName)
        {
            // FileShare.ReadWrite lets the file be hashed while another process has it open for
            // writing.
            using (FileStream file = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
                byte[] retVal = md5.ComputeHash(file);
                StringBuilder sb = new StringBuilder();
                // Each byte becomes two lowercase hex digits, so the 16-byte hash gives 32
                // characters; MD5 values in update.xml must use the same form to match.
                for (int i = 0; i < retVal.Length; i++)
                {
                    sb.Append(retVal[i].ToString("x2"));
                }
                return sb.ToString();
            }
        }

        public static void DownloadFile(string uri, string path)
        {

            var fileDir = Path.GetDirectoryName(path);
            if (!Directory.Exists(fileDir))
            {
                Directory.CreateDirectory(fileDir);
            }
            var result = client.GetAsync(uri).Result;
            if (result.IsSuccessStatusCode)
            {
                var stream = result.Content.ReadAsStreamAsync().Result;
                // The buffer is sized from the stream length, then written over any existing file
                // at path.
                var bytes = new byte[stream.Length];
                var length = stream.Read(bytes, 0, bytes.Length);
                stream.Seek(0, SeekOrigin.Begin);

                File.WriteAllBytes(path, bytes);
            }
            else
            {
                // The response body becomes the exception message, which CheckFilesMd5 prints.
                throw new Exception(result.Content?.ReadAsStringAsync().Result);
            }
        }

        /// <summary>
        /// 获取指定驱动器的剩余空间大小(单位为MB)
        /// </summary>
        /// <param name="str_HardDiskName">只需输入代表驱动器的字母即可 </param>
        /// <returns> </returns>
        public static long GetHardDiskFreeSpace(string str_HardDiskName)
        {
            long freeSpace = 0;
            // A letter such as "C" becomes "C:\", the form DriveInfo.Name uses for a Windows drive
            // root.
            str_HardDiskName = str_HardDiskName + ":\\";
            System.IO.DriveInfo[] drives = System.IO.DriveInfo.GetDrives();
            foreach (System.IO.DriveInfo drive in drives)
            {
                if (drive.Name == str_HardDiskName)
                {
                    //磁盘剩余空间
                    freeSpace = drive.TotalFreeSpace / (1024 * 1024);
                }
            }
            // Returns 0 when no drive matches, which Initial treats as too little space.
            return freeSpace;
        }
    }
}
