// 替身: Aspose.Words(需付费许可, 此处不用)的替代品, 只含 Utils.ImageToPdf 调用的成员。
// 尺寸单位为磅; 文档按页记下插入的图片, 保存时交由 PDFsharp 写出 PDF。
using Aspose.Words.Drawing;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Aspose.Words
{
    public enum PaperSize { A4 }
    public enum BreakType { PageBreak }
    public enum SaveFormat { Pdf }

    /// <summary>
    /// 页面设置
    /// </summary>
    public class PageSetup
    {
        #region 字段

        private const double A4Width = 595.3;
        private const double A4Height = 841.9;
        private PaperSize _PaperSize = PaperSize.A4;

        #endregion

        #region 属性

        /// <summary>
        /// 纸张大小, 设置时同时设置页宽与页高
        /// </summary>
        public PaperSize PaperSize
        {
            get { return _PaperSize; }
            set
            {
                _PaperSize = value;
                PageWidth = A4Width;
                PageHeight = A4Height;
            }
        }

        public double PageWidth { get; set; } = A4Width;
        public double PageHeight { get; set; } = A4Height;
        public double TopMargin { get; set; }
        public double BottomMargin { get; set; }
        public double LeftMargin { get; set; }
        public double RightMargin { get; set; }

        #endregion
    }

    /// <summary>
    /// 文档: 每页一组图片
    /// </summary>
    public class Document
    {
        #region 属性

        internal PageSetup PageSetup { get; } = new PageSetup();

        internal List<List<Shape>> Pages { get; } = new List<List<Shape>> { new List<Shape>() };

        #endregion

        #region 方法

        /// <summary>
        /// 保存为 PDF: 每页 PageWidth x PageHeight, 图片置于上边距, 在左右边距间居中
        /// </summary>
        public void Save(Stream stream, SaveFormat saveFormat)
        {
            using (var pdf = new PdfDocument())
            {
                foreach (var shapes in Pages)
                {
                    var page = pdf.AddPage();
                    page.Width = XUnit.FromPoint(PageSetup.PageWidth);
                    page.Height = XUnit.FromPoint(PageSetup.PageHeight);
                    using (var graphics = XGraphics.FromPdfPage(page))
                    {
                        foreach (var shape in shapes)
                        {
                            using (var imageStream = new MemoryStream(shape.ImageBytes))
                            using (var image = XImage.FromStream(imageStream))
                            {
                                var left = PageSetup.LeftMargin + (PageSetup.PageWidth - PageSetup.LeftMargin - PageSetup.RightMargin - shape.Width) / 2;
                                // All images on one page are drawn at the same place, at the top
                                // margin and centred, and not laid out one after another as in
                                // Aspose.Words.
                                graphics.DrawImage(image, left, PageSetup.TopMargin, shape.Width, shape.Height);
                            }
                        }
                    }
                }
                // saveFormat is ignored: this stub always writes PDF, while Aspose.Words writes
                // the format that is passed.
                pdf.Save(stream, false);
            }
        }

        #endregion
    }

    /// <summary>
    /// 文档生成器
    /// </summary>
    public class DocumentBuilder
    {
        #region 字段

        private readonly Document _Document;

        #endregion

        #region 构造函数

        public DocumentBuilder(Document doc)
        {
            _Document = doc;
        }

        #endregion

        #region 方法

        public PageSetup PageSetup => _Document.PageSetup;

        /// <summary>
        /// 插入分页符: 开始新的一页
        /// </summary>
        public void InsertBreak(BreakType breakType)
        {
            _Document.Pages.Add(new List<Shape>());
        }

        /// <summary>
        /// 在当前页插入图片, 宽高为磅
        /// </summary>
        public Shape InsertImage(byte[] imageBytes, double width, double height)
        {
            var shape = new Shape(imageBytes, width, height);
            _Document.Pages.Last().Add(shape);
            return shape;
        }

        #endregion
    }
}

namespace Aspose.Words.Drawing
{
    public enum VerticalAlignment { Top }
    public enum HorizontalAlignment { Center }

    /// <summary>
    /// 图片形状
    /// </summary>
    public class Shape
    {
        internal Shape(byte[] imageBytes, double width, double height)
        {
            ImageBytes = imageBytes;
            Width = width;
            Height = height;
        }

        internal byte[] ImageBytes { get; }
        internal double Width { get; }
        internal double Height { get; }

        public VerticalAlignment VerticalAlignment { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; }
    }
}
