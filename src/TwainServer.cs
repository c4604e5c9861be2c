/*
 * Lets WebSocket clients drive a TWAIN scanner and turn images into PDFs. Clients send TwainMsg
 * codes as text: "1" starts a scan, and "4" followed by newline-separated data URLs asks for a
 * PDF. The TWAIN session, poll timer and scan flags are static and shared by all connections. Scan
 * results are broadcast through MainService.Send to every session: each page as "2" plus Base64
 * PNG, then "8" once the source is disabled after data arrived. Failure paths send "9".
 */
using NTwain;
using NTwain.Data;
using System;
using System.Configuration;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Timers;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Fentevan.Twain.Service
{
    public class TwainServer : WebSocketBehavior
    {
        #region 常量

        /// <summary>
        /// Scanned pages wider than this many pixels are scaled down to it in ResizeImage.
        /// </summary>
        private const int ImageMaxWidth = 1600;
        /// <summary>
        /// Read once, when the class is first used. An empty or missing ScanName setting falls back
        /// to the built-in default. InitTwainDataSource matches this value against the end of each
        /// source name.
        /// </summary>
        private static readonly string ScanName = string.IsNullOrEmpty(ConfigurationManager.AppSettings["ScanName"]) ? "DS-410" : ConfigurationManager.AppSettings["ScanName"];

        #endregion

        #region 字段

        /// <summary>
        /// Static initializers run in textual order, so the timer must exist before _twain is set.
        /// InitTwain subscribes to the timer's Elapsed event and would otherwise dereference null.
        /// The 200 ms interval is how often the window poll runs.
        /// </summary>
        private static readonly Timer _timer = new Timer(200);
        private static TwainSession _twain = InitTwain();

        /// <summary>
        /// This lock guards DoScan's test-and-set of _ScanFlag, so only one caller starts a scan.
        /// _ScanFlag is cleared by SourceDisabled or by DoScan's failure paths. _HasDataFlag
        /// records whether the current scan produced at least one page.
        /// </summary>
        private static readonly object _ScanLock = new object();
        private static bool _ScanFlag = false;
        private static bool _HasDataFlag = false;
        #endregion

        #region API

        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr FindWindowEx(IntPtr hWnd1, IntPtr hWnd2, string lpsz1, string lpsz2);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern IntPtr SendMessage(IntPtr hwnd, int wMsg, int wParam, int lParam);

        #endregion

        #region 重写方法


        /// <summary>
        /// Any exception raised here, from scan setup or PDF building, goes back to this client as
        /// "3" plus the message. Only a failure of that reply is logged.
        /// </summary>
        protected override void OnMessage(MessageEventArgs e)
        {
            try
            {
                if (e.Data == TwainMsg.S_扫描)
                {
                    //扫描
                    DoScan();
                }
                else if (e.Data.StartsWith(TwainMsg.S_生成Pdf))
                {
                    //生成pdf
                    var parts = e.Data.Split('\n');
                    // The code is the first part. For example, "4\ndata:...\ndata:..." splits into
                    // "4" and two data URLs; "4" lacks the data: prefix, so it parses to null and
                    // is skipped. A message with no newline gets no reply.
                    if (parts.Length > 1)
                    {
                        var images = new System.Collections.Generic.List<byte[]>();
                        foreach (var msg in parts)
                        {
                            var img = Utils.ParseBase64String(msg);
                            if (img != null)
                            {
                                images.Add(img);
                            }
                        }
                        // If no part parsed, ImageToPdf returns null and Convert.ToBase64String
                        // throws. The catch below turns that into a "3" reply.
                        var pdfstr = Convert.ToBase64String(Utils.ImageToPdf(images));
                        // Unlike scan results, the PDF goes only to the requesting session,
                        // through the behavior's own Send.
                        Send(TwainMsg.F_返回Pdf + pdfstr);
                    }
                }
            }
            catch (Exception ex)
            {
                try
                {
                    Send(TwainMsg.F_返回消息 + ex.Message);//提示错误 返回是3错误
                }
                catch (Exception ex1)
                {
                    Utils.Log(ex1);
                }
            }
        }

        protected override void OnClose(CloseEventArgs e)
        {
            try
            {
                // Teardown runs only when Sessions reports none left. The checks run in sequence:
                // a session at state 4 (source open) has its source closed, dropping it to 3, and
                // the session is then closed too.
                if (Sessions.Count == 0)
                {
                    //所有工作完成后 关闭链接
                    if (_twain.State == 4)
                    {
                        _twain.CurrentSource.Close();
                    }

                    if (_twain.State == 3)
                    {
                        _twain.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.Log(ex);
            }
        }

        protected override void OnError(WebSocketSharp.ErrorEventArgs e)
        {
            Utils.Log(e.Exception);
        }

        #endregion

        #region 静态方法

        /// <summary>
        /// Builds the shared session and wires its events. It runs from the _twain initializer, so
        /// the timer handler is attached once.
        /// </summary>
        private static TwainSession InitTwain()
        {
            _timer.Elapsed += _timer_Elapsed;
            var twain = new TwainSession(TWIdentity.CreateFromAssembly(DataGroups.Image,Assembly.GetExecutingAssembly()));
            twain.DataTransferred += (s, e) =>
            {
                try
                {
                    string imageMsg = null;
                    // A zero native handle or a null stream leaves imageMsg null, and then nothing
                    // is sent.
                    if (e.NativeData != IntPtr.Zero)
                    {
                        using (var istream = e.GetNativeImageStream())
                        {
                            if (istream != null)
                            {
                                using (var srcimg = Image.FromStream(istream))
                                {
                                    using (var res = ResizeImage(srcimg))
                                    {
                                        using (MemoryStream stream = new MemoryStream())
                                        {
                                            // Uses the first codec whose MIME type contains
                                            // "/png", with a quality parameter of 50. If there is
                                            // none, it falls back to the plain PNG save.
                                            var pngEncoder = ImageCodecInfo.GetImageEncoders().FirstOrDefault(x => x.MimeType.Contains("/png"));
                                            if (pngEncoder == null)
                                            {
                                                res.Save(stream, ImageFormat.Png);
                                            }
                                            else
                                            {
                                                using (EncoderParameters ep = new EncoderParameters())
                                                {
                                                    using (EncoderParameter epara = new EncoderParameter(Encoder.Quality, 50L))
                                                    {
                                                        ep.Param[0] = epara;
                                                        res.Save(stream, pngEncoder, ep);
                                                    }
                                                }
                                            }
                                            // Each page becomes "2" followed by the Base64 of the
                                            // PNG bytes.
                                            imageMsg = TwainMsg.F_返回图片 + Convert.ToBase64String(stream.ToArray());
                                        }
                                    }
                                }
                            }
                        }
                    }

                    if (!string.IsNullOrEmpty(imageMsg))
                    {
                        // Marking data here lets SourceDisabled report completion. The page is
                        // broadcast to every connected session.
                        _HasDataFlag = true;
                        MainService.Send(imageMsg);
                    }
                }
                catch (Exception ex)
                {
                    Utils.Log(ex);
                }
            };

            twain.SourceDisabled += (s, e) =>
            {
                // Only a scan started through DoScan finishes here. Clearing the flag lets the
                // next "1" start a scan. "8" is sent only if a page arrived, so an empty scan
                // sends nothing.
                if (_ScanFlag)
                {
                    _ScanFlag = false;
                    if (_HasDataFlag)
                    {
                        MainService.Send(TwainMsg.W_完成);
                    }
                }
            };

            twain.TransferError += (s, e) =>
            {
                Utils.Log(e.Exception);
            };
            return twain;
        }

        private static Image ResizeImage(Image img)
        {
            // Scales to ImageMaxWidth while keeping the aspect ratio, using integer arithmetic.
            // For example, 2480×3508 becomes 1600×2263, since 5612800/2480 is truncated. Null
            // images and those within the limit are returned as the same object.
            if (img != null && img.Width > ImageMaxWidth)
            {
                Bitmap result = new Bitmap(ImageMaxWidth, ImageMaxWidth * img.Height / img.Width);

                using (var grap = Graphics.FromImage(result))
                {
                    grap.Clear(Color.Transparent);
                    grap.CompositingQuality = CompositingQuality.HighQuality;
                    grap.SmoothingMode = SmoothingMode.HighQuality;
                    grap.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    grap.DrawImage(img, new Rectangle(0, 0, result.Width, result.Height), new Rectangle(0, 0, img.Width, img.Height), GraphicsUnit.Pixel);
                }

                return result;
            }
            return img;
        }

        /// <summary>
        /// Each tick looks for a top-level window by a fixed title and, inside it, a child by a
        /// fixed caption. Once both exist, it sends the child a fixed window message, stops polling
        /// and broadcasts "9". Until then a tick does nothing.
        /// </summary>
        private static void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                var hwndEpsonScan = FindWindow(null, "Epson Scan 2");
                if (hwndEpsonScan != IntPtr.Zero)
                {
                    var hBtn = FindWindowEx(hwndEpsonScan, IntPtr.Zero, null, "确定");
                    if (hBtn != IntPtr.Zero)
                    {
                        SendMessage(hBtn, 245, 0, 0);
                        _timer.Stop();

                        MainService.Send(TwainMsg.G_关闭);
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.Log(ex);
            }
        }

        /// <summary>
        /// Aims to reach state 4 with the matching source open. The data source manager is opened
        /// only below state 3. The first source whose name ends with ScanName and opens
        /// successfully is configured, and the loop stops. If none opens, the state stays at 3,
        /// which DoScan detects.
        /// </summary>
        private static void InitTwainDataSource()
        {
            try
            {
                if (_twain.State < 3)
                {
                    _twain.Open();
                }

                if (_twain.State == 3)
                {
                    foreach (var i in _twain)
                    {
                        if (i.Name.EndsWith(ScanName))
                        {
                            if (i.Open() == ReturnCode.Success)
                            {
                                // Capabilities are set in this order. A SetValue that throws
                                // leaves the remaining ones unset, and the exception is only
                                // logged, with the source still open.
                                i.Capabilities.ICapAutoDiscardBlankPages.SetValue(BlankPage.Auto);
                                i.Capabilities.ICapAutomaticBorderDetection.SetValue(BoolType.True);
                                i.Capabilities.ICapAutomaticColorEnabled.SetValue(BoolType.True);
                                i.Capabilities.ICapAutomaticDeskew.SetValue(BoolType.True);
                                i.Capabilities.ICapAutomaticLengthDetection.SetValue(BoolType.True);
                                i.Capabilities.ICapAutomaticRotate.SetValue(BoolType.True);
                                i.Capabilities.ICapAutoSize.SetValue(AutoSize.Auto);
                                i.Capabilities.ICapCompression.SetValue(CompressionType.Png);
                                i.Capabilities.ICapImageFileFormat.SetValue(FileFormat.Png);
                                i.Capabilities.ICapPixelType.SetValue(PixelType.RGB);
                                i.Capabilities.ICapYResolution.SetValue(300.0f);
                                i.Capabilities.ICapXResolution.SetValue(300.0f);
                                i.Capabilities.ICapRotation.SetValue(180.0f);
                                i.Capabilities.ICapXferMech.SetValue(XferMech.Native);
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.Log(ex);
            }
        }

        /// <summary>
        /// 开始扫描
        /// </summary>
        /// <param name="retry">启用失败时是否重新打开数据源再试一次</param>
        /// <returns></returns>
        private static void DoScan(bool retry = true)
        {
            // Of concurrent callers, only the one that saw _ScanFlag false goes on. The others
            // return silently.
            bool start;
            lock (_ScanLock)
            {
                start = !_ScanFlag;
                _ScanFlag = true;
            }
            if (start)
            {
                try
                {
                    // Below state 4 no source is open yet. The state is checked again afterwards
                    // because InitTwainDataSource logs failures instead of throwing.
                    if (_twain.State < 4)
                    {
                        InitTwainDataSource();
                    }


                    if (_twain.State == 4)
                    {
                        // The timer polls only while Enable runs and is stopped on both outcomes.
                        // On success, _ScanFlag stays set until SourceDisabled clears it.
                        _HasDataFlag = false;
                        _timer.Start();
                        var rc = _twain.CurrentSource.Enable(SourceEnableMode.NoUI, false, MainService.GetServiceHandle());
                        if (rc == ReturnCode.Success)
                        {
                            _timer.Stop();
                            return;
                        }
                        // On failure the source is closed and reopened, and the flag is cleared so
                        // the recursive call passes the lock. For example, Enable fails, then
                        // DoScan(false) fails too, and clients receive "9".
                        _timer.Stop();
                        _twain.CurrentSource.Close();
                        InitTwainDataSource();
                        _ScanFlag = false;
                        if (retry)
                        {
                            DoScan(false);
                        }
                        else
                        {
                            MainService.Send(TwainMsg.G_关闭);
                        }
                    }
                    else
                    {
                        // No source could be opened, so the flag is released and clients receive
                        // "9".
                        _ScanFlag = false;
                        MainService.Send(TwainMsg.G_关闭);
                    }
                }
                catch (Exception ex)
                {
                    // Releasing the flag lets a later "1" start a new scan.
                    Utils.Log(ex);
                    _ScanFlag = false;
                }
            }
        }

        #endregion
    }
}
