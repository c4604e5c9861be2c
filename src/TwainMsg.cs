namespace Fentevan.Twain.Service
{
    /// <summary>
    /// 信息交互码
    /// </summary>
    public class TwainMsg
    {
        /// <summary>
        /// 扫描
        /// </summary>
        public const string S_扫描 = "1";
        /// <summary>
        /// 返回图片
        /// </summary>
        public const string F_返回图片 = "2";
        /// <summary>
        /// 返回消息
        /// </summary>
        public const string F_返回消息 = "3";
        /// <summary>
        /// 生成pdf
        /// </summary>
        public const string S_生成Pdf = "4";
        /// <summary>
        /// 返回pdf
        /// </summary>
        public const string F_返回Pdf = "5";
        /// <summary>
        /// 完成工作-成功获取了数据
        /// </summary>
        public const string W_完成 = "8";
        /// <summary>
        /// 关闭任务
        /// </summary>
        public const string G_关闭 = "9";
    }
}
