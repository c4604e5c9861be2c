// 替身: NTwain 库(此处无法获得)的替代品, 只含 TwainServer 调用的成员。
// 扫描仪也是替身: 环境变量 TWAIN_SCANNERS 所指文件夹中的每个子文件夹是一个数据源(以文件夹名命名),
// 其中的文件按名称排序, 是进纸器中的各页; 传输时原样交出文件的字节。空文件夹是缺纸的扫描仪: 启用失败。
using NTwain.Data;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace NTwain
{
    /// <summary>
    /// TWAIN 会话: 状态 2 未打开, 3 已打开, 4 数据源已打开, 5 数据源已启用
    /// </summary>
    public class TwainSession : IEnumerable<DataSource>
    {
        #region 字段

        private List<DataSource> _Sources = new List<DataSource>();

        #endregion

        #region 构造函数

        /// <summary>
        /// appId is ignored here.
        /// </summary>
        public TwainSession(TWIdentity appId)
        {
        }

        #endregion

        #region 属性与事件

        public int State { get; internal set; } = 2;

        public DataSource CurrentSource { get; internal set; }

        public event EventHandler<DataTransferredEventArgs> DataTransferred;

        public event EventHandler SourceDisabled;

        public event EventHandler<TransferErrorEventArgs> TransferError;

        #endregion

        #region 方法

        /// <summary>
        /// 打开会话, 列出 TWAIN_SCANNERS 中的数据源
        /// </summary>
        public void Open()
        {
            var folder = Environment.GetEnvironmentVariable("TWAIN_SCANNERS");
            _Sources = string.IsNullOrEmpty(folder) || !Directory.Exists(folder)
                ? new List<DataSource>()
                : Directory.GetDirectories(folder).OrderBy(x => x, StringComparer.Ordinal).Select(x => new DataSource(this, x)).ToList();
            State = 3;
        }

        /// <summary>
        /// 关闭会话
        /// </summary>
        public void Close()
        {
            _Sources.Clear();
            State = 2;
        }

        public IEnumerator<DataSource> GetEnumerator() => _Sources.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// 逐页传输文件夹中的文件, 之后禁用数据源
        /// </summary>
        internal void Transfer(string folder)
        {
            var sheets = Directory.GetFiles(folder).OrderBy(x => x, StringComparer.Ordinal).ToList();
            State = 5;
            foreach (var sheet in sheets)
            {
                byte[] data;
                try
                {
                    data = File.ReadAllBytes(sheet);
                }
                catch (Exception ex)
                {
                    TransferError?.Invoke(this, new TransferErrorEventArgs(ex));
                    continue;
                }
                var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
                try
                {
                    DataTransferred?.Invoke(this, new DataTransferredEventArgs(handle.AddrOfPinnedObject(), data));
                }
                finally
                {
                    handle.Free();
                }
            }
            State = 4;
            SourceDisabled?.Invoke(this, EventArgs.Empty);
        }

        #endregion
    }

    /// <summary>
    /// 数据源(一台扫描仪)
    /// </summary>
    public class DataSource
    {
        #region 字段

        private readonly TwainSession _Session;
        private readonly string _Folder;

        #endregion

        #region 构造函数

        internal DataSource(TwainSession session, string folder)
        {
            _Session = session;
            _Folder = folder;
            Name = Path.GetFileName(folder);
        }

        #endregion

        #region 属性

        public string Name { get; }

        public Capabilities Capabilities { get; } = new Capabilities();

        #endregion

        #region 方法

        /// <summary>
        /// 打开数据源, 文件夹已不在时失败
        /// </summary>
        public ReturnCode Open()
        {
            if (!Directory.Exists(_Folder))
            {
                return ReturnCode.Failure;
            }
            _Session.CurrentSource = this;
            _Session.State = 4;
            return ReturnCode.Success;
        }

        /// <summary>
        /// 关闭数据源
        /// </summary>
        public void Close()
        {
            _Session.CurrentSource = null;
            _Session.State = 3;
        }

        /// <summary>
        /// 启用数据源: 进纸器中无纸时失败, 否则传输每一页后返回
        /// </summary>
        public ReturnCode Enable(SourceEnableMode mode, bool modal, IntPtr windowHandle)
        {
            if (Directory.GetFiles(_Folder).Length == 0)
            {
                return ReturnCode.Failure;
            }
            // Here every page is transferred and SourceDisabled is raised before Enable returns;
            // in NTwain, Enable returns first and the transfer events follow later from the
            // message loop.
            _Session.Transfer(_Folder);
            return ReturnCode.Success;
        }

        #endregion
    }

    /// <summary>
    /// 数据源的能力
    /// </summary>
    public class Capabilities
    {
        public Capability<BlankPage> ICapAutoDiscardBlankPages { get; } = new Capability<BlankPage>();
        public Capability<BoolType> ICapAutomaticBorderDetection { get; } = new Capability<BoolType>();
        public Capability<BoolType> ICapAutomaticColorEnabled { get; } = new Capability<BoolType>();
        public Capability<BoolType> ICapAutomaticDeskew { get; } = new Capability<BoolType>();
        public Capability<BoolType> ICapAutomaticLengthDetection { get; } = new Capability<BoolType>();
        public Capability<BoolType> ICapAutomaticRotate { get; } = new Capability<BoolType>();
        public Capability<AutoSize> ICapAutoSize { get; } = new Capability<AutoSize>();
        public Capability<CompressionType> ICapCompression { get; } = new Capability<CompressionType>();
        public Capability<FileFormat> ICapImageFileFormat { get; } = new Capability<FileFormat>();
        public Capability<PixelType> ICapPixelType { get; } = new Capability<PixelType>();
        public Capability<float> ICapYResolution { get; } = new Capability<float>();
        public Capability<float> ICapXResolution { get; } = new Capability<float>();
        public Capability<float> ICapRotation { get; } = new Capability<float>();
        public Capability<XferMech> ICapXferMech { get; } = new Capability<XferMech>();
    }

    /// <summary>
    /// 一项能力: 替身扫描仪接受所设的值
    /// </summary>
    public class Capability<T>
    {
        /// <summary>
        /// Every value is answered with Success and nothing is stored; in NTwain the value goes to
        /// the data source, which can reject it.
        /// </summary>
        public ReturnCode SetValue(T value) => ReturnCode.Success;
    }

    /// <summary>
    /// 一页数据传输完成
    /// </summary>
    public class DataTransferredEventArgs : EventArgs
    {
        private readonly byte[] _Data;

        internal DataTransferredEventArgs(IntPtr nativeData, byte[] data)
        {
            NativeData = nativeData;
            _Data = data;
        }

        public IntPtr NativeData { get; }

        /// <summary>
        /// Gives the file's bytes unchanged, where NTwain builds a bitmap stream from the native
        /// DIB data.
        /// </summary>
        public Stream GetNativeImageStream() => new MemoryStream(_Data, false);
    }

    /// <summary>
    /// 传输出错
    /// </summary>
    public class TransferErrorEventArgs : EventArgs
    {
        internal TransferErrorEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }
}

namespace NTwain.Data
{
    /// <summary>
    /// 应用程序标识
    /// </summary>
    public class TWIdentity
    {
        /// <summary>
        /// Both arguments are ignored and an empty identity is returned.
        /// </summary>
        public static TWIdentity CreateFromAssembly(DataGroups supportedGroups, System.Reflection.Assembly assembly) => new TWIdentity();
    }

    public enum ReturnCode { Success, Failure }
    public enum DataGroups { Image }
    public enum SourceEnableMode { NoUI }
    public enum BlankPage { Auto }
    public enum BoolType { True }
    public enum AutoSize { Auto }
    public enum CompressionType { Png }
    public enum FileFormat { Png }
    public enum PixelType { RGB }
    public enum XferMech { Native }
}
