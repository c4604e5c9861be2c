using PdfSharp.Pdf.IO;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Threading;
using WebSocketSharp;
using Xunit;

namespace Fentevan.Twain.Service.Tests
{
    /// <summary>
    /// 以 mono-service 启动服务(端口固定, 测试逐个运行), 用 WebSocket 客户端收发信息
    /// </summary>
    public class ServiceTests : IDisposable
    {
        #region 字段

        private static readonly string _Dir = AppDomain.CurrentDomain.BaseDirectory;
        private readonly string _Scanners = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly string _LockFile;
        private readonly Process _Process;

        #endregion

        #region 构造函数

        public ServiceTests()
        {
            Directory.CreateDirectory(_Scanners);
            _LockFile = _Scanners + ".lock";
            // The -l: lock file is where StopClosesClientsAndEndsService reads the process id that
            // it passes to kill.
            var info = new ProcessStartInfo("mono-service", $"--no-daemon -d:{_Dir} -l:{_LockFile} {Path.Combine(_Dir, "Fentevan.Twain.Service.exe")}") { UseShellExecute = false };
            // Set before Start so that the started process sees the temporary scanner folder.
            info.EnvironmentVariables["TWAIN_SCANNERS"] = _Scanners;
            _Process = Process.Start(info);
        }

        #endregion

        #region 测试

        [Fact]
        public void StopClosesClientsAndEndsService()
        {
            var closed = new BlockingCollection<bool>();
            using (var client = Connect())
            using (var other = new WebSocket("ws://127.0.0.2:56565/twain"))
            {
                //只在 127.0.0.1 上监听, 其他地址连不上
                other.Log.Output = (d, f) => { };
                other.Connect();
                Assert.NotEqual(WebSocketState.Open, other.ReadyState);
                client.OnClose += (s, e) => closed.Add(e.WasClean);
                // kill without a signal option sends SIGTERM; the test expects the client to get a
                // clean close within 10 s and the process to exit within another 10 s.
                Process.Start("kill", File.ReadAllText(_LockFile).Trim()).WaitForExit();
                Assert.True(closed.TryTake(out var wasClean, 10000) && wasClean);
                Assert.True(_Process.WaitForExit(10000));
            }
        }

        [Fact]
        public void ScanSendsEachPageThenDone()
        {
            AddScanner("EPSON DS-410", new Size(2000, 1000), new Size(300, 200));
            // Two pages plus the closing done message give three replies; the 2000x1000 page is
            // expected back reduced to 1600x800, while the 300x200 page comes back unchanged.
            var messages = Exchange(TwainMsg.S_扫描, TwainMsg.W_完成);
            Assert.Equal(3, messages.Count);
            Assert.Equal(new Size(1600, 800), PageSize(messages[0]));
            Assert.Equal(new Size(300, 200), PageSize(messages[1]));
        }

        [Fact]
        public void ScanWithoutScannerSendsCloseAndReopensAfterLastClient()
        {
            AddScanner("OTHER SCANNER", new Size(100, 100));
            Assert.Equal(new[] { TwainMsg.G_关闭 }, Exchange(TwainMsg.S_扫描, TwainMsg.G_关闭));

            //缺纸: 启用失败, 重试一次后返回关闭
            AddScanner("EPSON DS-410");
            Assert.Equal(new[] { TwainMsg.G_关闭 }, Exchange(TwainMsg.S_扫描, TwainMsg.G_关闭));

            // CreateDirectory returns the existing empty folder, and 0.png is written into it, so
            // this scanner now has one page: one image reply plus done.
            AddScanner("EPSON DS-410", new Size(100, 100));
            Assert.Equal(2, Exchange(TwainMsg.S_扫描, TwainMsg.W_完成).Count);
        }

        [Fact]
        public void PdfHasOneA4PagePerImageScaledToFit()
        {
            var message = TwainMsg.S_生成Pdf + "\n" + DataUrl(new Size(2000, 1000)) + "\n" + DataUrl(new Size(300, 200));
            var reply = Exchange(message, TwainMsg.F_返回Pdf)[0];
            using (var pdf = PdfReader.Open(new MemoryStream(Convert.FromBase64String(reply.Substring(1))), PdfDocumentOpenMode.Modify))
            {
                Assert.Equal(2, pdf.PageCount);
                Assert.Equal(595.3, pdf.Pages[1].Width.Point, 1);
                Assert.Equal(841.9, pdf.Pages[1].Height.Point, 1);
                // In a cm matrix the last two numbers are x and y from the bottom left. Page 1:
                // (595.3 - 595) / 2 = 0.15 and 841.9 - 297 = 544.9, so the image is centred with
                // zero side margins and sits at the top of the page. Page 2: (595.3 - 300) / 2 =
                // 147.65 and 841.9 - 200 = 641.9.
                Assert.Contains("595 0 0 297 0.15 544.9 cm", Content(pdf.Pages[0]));
                Assert.Contains("300 0 0 200 147.65 641.9 cm", Content(pdf.Pages[1]));
            }
        }

        [Fact]
        public void PdfWithoutImageSendsError()
        {
            // A header with no data URLs after it is expected to give a message reply with text,
            // not a PDF.
            var reply = Exchange(TwainMsg.S_生成Pdf + "\n", TwainMsg.F_返回消息)[0];
            Assert.True(reply.Length > 1);
        }

        #endregion

        #region 方法

        /// <summary>
        /// 连接服务, 等它启动
        /// </summary>
        private static WebSocket Connect()
        {
            // Up to 101 attempts 200 ms apart, about 20 s, while the service starts. The last
            // client is returned even if it is not open, so a service that never starts fails at
            // the caller's first send or wait.
            for (var i = 0; ; i++)
            {
                var client = new WebSocket("ws://127.0.0.1:56565/twain");
                // Silences websocket-sharp's log output for the failed attempts.
                client.Log.Output = (d, f) => { };
                client.Connect();
                if (client.ReadyState == WebSocketState.Open || i == 100)
                {
                    return client;
                }
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// 发送信息, 收取回复直到以 last 开头的一条
        /// </summary>
        private static List<string> Exchange(string message, string last)
        {
            var received = new BlockingCollection<string>();
            var messages = new List<string>();
            using (var client = Connect())
            {
                // Attached before Send so that no early reply is missed.
                client.OnMessage += (s, e) => received.Add(e.Data);
                client.Send(message);
                string reply;
                do
                {
                    // Each reply gets 20 s; the failure message lists the replies received so far.
                    Assert.True(received.TryTake(out reply, 20000), "no reply after " + string.Join(",", messages));
                    messages.Add(reply);
                } while (!reply.StartsWith(last));
            }
            // Gives the service time to handle this client's close before the caller's next step.
            Thread.Sleep(500);
            return messages;
        }

        private void AddScanner(string name, params Size[] pages)
        {
            var folder = Directory.CreateDirectory(Path.Combine(_Scanners, name)).FullName;
            for (var i = 0; i < pages.Length; i++)
            {
                // Pages are named 0.png, 1.png and so on; the scanner stub sorts names ordinally,
                // so from ten pages on, 10.png would come before 2.png.
                File.WriteAllBytes(Path.Combine(folder, i + ".png"), Png(pages[i]));
            }
        }

        private static byte[] Png(Size size)
        {
            // A new Bitmap is blank; only its size matters to the tests.
            using (var bitmap = new Bitmap(size.Width, size.Height))
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        private static string DataUrl(Size size) => "data:image/png;base64," + Convert.ToBase64String(Png(size));

        private static Size PageSize(string message)
        {
            Assert.StartsWith(TwainMsg.F_返回图片, message);
            using (var image = Image.FromStream(new MemoryStream(Convert.FromBase64String(message.Substring(1)))))
            {
                return image.Size;
            }
        }

        /// <summary>
        /// Decodes only the first content stream of the page as ASCII, so that drawing operators
        /// such as cm can be searched for as text.
        /// </summary>
        private static string Content(PdfSharp.Pdf.PdfPage page)
            => Encoding.ASCII.GetString(page.Contents.Elements.GetDictionary(0).Stream.UnfilteredValue);

        public void Dispose()
        {
            // StopClosesClientsAndEndsService has already ended the process, so it is killed only
            // if still running.
            if (!_Process.HasExited)
            {
                _Process.Kill();
                _Process.WaitForExit();
            }
            Directory.Delete(_Scanners, true);
            File.Delete(_LockFile);
        }

        #endregion
    }
}
