using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

namespace BelroRio.Tests
{
    // 用 HttpListener 在 127.0.0.1 上提供 stubs/site（更新服务器的替身）
    public class ProgramTests : IDisposable
    {
        static readonly string Site = Path.Combine(AppContext.BaseDirectory, "site");
        readonly HttpListener listener = new HttpListener();
        readonly string temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        readonly StringWriter output = new StringWriter();
        readonly TextWriter console = Console.Out;

        public ProgramTests()
        {
            // Binding port 0 makes the OS pick a free loopback port; the TcpListener is stopped so
            // HttpListener can claim that port.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            Program.Host = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
            port.Stop();
            listener.Prefixes.Add(Program.Host);
            listener.Start();
            Task.Run(Serve);
            Program.LocalDir = Path.Combine(temp, "app");
            // Output is captured so tests can assert on printed messages; the previous writer is
            // kept in console for Dispose.
            Console.SetOut(output);
        }

        void Serve()
        {
            // GetContext throws once Dispose closes the listener, which ends the loop and the
            // background task.
            try
            {
                while (true)
                {
                    var context = listener.GetContext();
                    // A request for /data/readme.txt maps to site/data/readme.txt.
                    var file = Path.Combine(Site, context.Request.Url.AbsolutePath.TrimStart('/'));
                    if (File.Exists(file))
                    {
                        var bytes = File.ReadAllBytes(file);
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    }
                    else
                    {
                        // A missing file gets an empty 404 response, which the missing-file test
                        // depends on.
                        context.Response.StatusCode = 404;
                    }
                    context.Response.Close();
                }
            }
            catch (Exception)
            {
                // listener closed
            }
        }

        public void Dispose()
        {
            listener.Close();
            Console.SetOut(console);
            if (Directory.Exists(temp)) Directory.Delete(temp, true);
        }

        /// <summary>
        /// Reflection reaches non-public static methods taking one argument, and callers cast the
        /// returned object.
        /// </summary>
        static object Call(string name, object arg) =>
            typeof(Program).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new[] { arg });

        [Fact]
        public void UpdateDownloadsOnlyFilesWhoseMd5IsMissing()
        {
            Directory.CreateDirectory(Program.LocalDir);
            // With readme.txt already present locally, the output should show the first of two
            // progress messages but not the second.
            File.Copy(Path.Combine(Site, "data", "readme.txt"), Path.Combine(Program.LocalDir, "readme.txt"));

            var files = (List<myFile>)Call("GetXml", Program.Host + "update.xml");
            var exe = files.First(p => p.Name == "Galvenia_Windows.exe");
            Assert.Equal("1.0.0", exe.Version);
            Call("CheckFilesMd5", files);

            Assert.Equal(exe.MD5, Program.GetMD5HashFromFile(Program.LocalDir + "\\Galvenia_Windows.exe"));
            Assert.Contains("已加载增量1/2", output.ToString());
            Assert.DoesNotContain("已加载增量2/2", output.ToString());
        }

        [Fact]
        public void MissingRemoteFilesGiveNullOrThrow()
        {
            Assert.Null(Call("GetXml", Program.Host + "missing.xml"));
            Assert.Throws<Exception>(() => Program.DownloadFile(Program.Host + "missing.bin", Path.Combine(temp, "missing.bin")));
        }

        [Fact]
        public void InitialRefusesWhenTheDiskHasNoSpace()
        {
            // The "?" prefix makes the directory path unusable, which drives Initial into its
            // refusal branch.
            Program.LocalDir = "?" + Program.LocalDir;
            Assert.False(Program.Initial());
            Assert.Contains("您的硬盘空间不足", output.ToString());
        }
    }
}
