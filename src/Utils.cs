/*
 * Logging and PDF helpers. Log appends to log.txt in the application base directory, and the
 * exception overload adds a timestamp and inner exceptions. ParseBase64String decodes client data
 * URLs. ImageToPdf lays images onto A4 pages through Aspose.Words, sizing each with
 * ResizeImageSize.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using Aspose.Words;
using Aspose.Words.Drawing;

namespace Fentevan.Twain.Service
{
    internal static class Utils
    {
        #region 字段

        private static readonly string LogPath = AppDomain.CurrentDomain.BaseDirectory + "/log.txt";

        #endregion

        #region 方法

        /// <summary>
        /// 写入日志
        /// </summary>
        /// <param name="msg"></param>
        public static void Log(string msg)
        {
            try
            {
                // Each entry is preceded by two line breaks and written in the system default
                // encoding. Any exception is discarded, so logging does not throw.
                File.AppendAllText(LogPath, "\r\n\r\n" + msg, Encoding.Default);
            }
            catch
            {
                //ignore
            }
        }

        /// <summary>
        /// 写入异常
        /// </summary>
        public static void Log(this Exception ex,string msg="")
        {
            // A null exception writes nothing. The label grows at each level: with msg empty, the
            // first inner exception gets " - InnerException: , " before its message.
            if(ex != null)
            {
                Log("\r\n" + DateTime.Now.ToString() + " : " + (string.IsNullOrEmpty(msg) ? "" : msg + " , ") + ex.Message + "\r\n" + ex.StackTrace);
                if(ex.InnerException != null)
                {
                    Log(ex.InnerException,msg + " - InnerException:");
                }
            }
        }

        /// <summary>
        /// 解析
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static byte[]  ParseBase64String(this string s)
        {
            if(!string.IsNullOrEmpty(s) && s.StartsWith("data:"))
            {
                // Text after the first comma goes to Convert.FromBase64String, which throws on
                // malformed input. With no comma, IndexOf gives -1 and the whole string, prefix
                // included, is decoded.
                return Convert.FromBase64String(s.Substring(s.IndexOf(",") + 1));
            }
            return null;
        }

        /// <summary>
        /// 图片集合转pdf
        /// </summary>
        /// <param name="images"></param>
        /// <returns></returns>
        public static byte[] ImageToPdf(this List<byte[]> images)
        {
            // An empty list returns null without building a document.
            if (images.Any())
            {
                try
                {
                    using (var stream = new MemoryStream())
                    {
                        Document doc = new Document();
                        DocumentBuilder builder = new DocumentBuilder(doc);

                        builder.PageSetup.PaperSize = Aspose.Words.PaperSize.A4;
                        builder.PageSetup.TopMargin = 0;
                        builder.PageSetup.BottomMargin = 0;
                        builder.PageSetup.LeftMargin = 0;
                        builder.PageSetup.RightMargin = 0;

                        bool bfirst = true;
                        foreach (var i in images)
                        {
                            // Every image after the first starts a new page. The break is added
                            // even when the image is then skipped for an empty size.
                            if (bfirst) bfirst = false;
                            else builder.InsertBreak(BreakType.PageBreak);

                            var size = ResizeImageSize(i, builder.PageSetup.PageWidth, builder.PageSetup.PageHeight);
                            if (!size.IsEmpty)
                            {
                                var shape = builder.InsertImage(i, size.Width, size.Height);
                                shape.VerticalAlignment = VerticalAlignment.Top;
                                shape.HorizontalAlignment = HorizontalAlignment.Center;
                            }
                        }
                        // Success returns inside the using. GC.Collect below runs only after a
                        // logged exception, and the method then returns null.
                        doc.Save(stream, SaveFormat.Pdf);
                        return stream.ToArray();
                    }
                }
                catch (Exception ex)
                {
                    Log(ex);
                }
                GC.Collect();
            }
            return null;
        }


        /// <summary>
        /// 转换图片到指定传小
        /// </summary>
        /// <param name="imageData"></param>
        /// <param name="maxWidth"></param>
        /// <param name="maxHeight"></param>
        /// <returns></returns>
        private static Size ResizeImageSize(byte[] imageData, double maxWidth, double maxHeight)
        {
            // Only images larger than the page shrink, by the larger overflow ratio, so both sides
            // fit. For example, 1600×2263 on an A4 page of about 595×842 points gives a ratio near
            // 2.688 and a size of 595×841.
            if (imageData.Any())
            {
                try
                {
                    using (MemoryStream stream = new MemoryStream(imageData))
                    {
                        using (var img = Image.FromStream(stream))
                        {
                            if (img.Width > maxWidth || img.Height > maxHeight)
                            {
                                var ratio = Math.Max(img.Width / maxWidth, img.Height / maxHeight);
                                return new Size((int)(img.Width / ratio), (int)(img.Height / ratio));
                            }
                            return img.Size;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Rethrowing makes ImageToPdf log the failure again and return null.
                    Log(ex);
                    throw;
                }
            }
            // An empty array yields Size.Empty, and ImageToPdf then skips the image.
            return Size.Empty;
        }

        #endregion
    }
}
