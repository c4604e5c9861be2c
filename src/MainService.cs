/*
 * Hosts the Windows service that runs a WebSocket server on the loopback address, port 56565, with
 * TwainServer serving the "/twain" path. The server starts and stops with the service. The
 * constructor stores the instance in a static field so that static helpers can reach it. Send
 * broadcasts a text message to every session open on the first registered host, which is the
 * "/twain" host.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.ServiceProcess;
using WebSocketSharp.Server;

namespace Fentevan.Twain.Service
{
    internal class MainService : ServiceBase
    {
        #region 字段

        /// <summary>
        /// Set by the constructor, and dereferenced by the static helpers, so they work only once
        /// the service object exists.
        /// </summary>
        private static MainService _Current;
        private IContainer components;
        private readonly WebSocketServer _Server   = new WebSocketServer(IPAddress.Loopback, 56565);

        #endregion

        #region 构造函数

        public MainService()
        {
            InitializeComponent();

            _Current = this;

            _Server.AddWebSocketService<TwainServer>("/twain");
        }

        #endregion

        #region 重写方法

        protected override void OnStart(string[] args)
        {
            _Server.Start();
        }

        protected override void OnStop()
        {
            _Server.Stop();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion

        #region 静态方法

        public static IntPtr GetServiceHandle()
        {
            return _Current.ServiceHandle;
        }

        public static WebSocketSessionManager GetCurrentManager()
            => _Current._Server.WebSocketServices.Hosts.First().Sessions;

        public static void Send(string msg)
        {
            var manager = GetCurrentManager();
            if (manager != null && manager.Count > 0)
            {
                // ToList takes a snapshot of the active IDs before any message is sent.
                foreach (var id in manager.ActiveIDs.ToList())
                {
                    manager.SendTo(msg, id);
                }
            }
        }

        #endregion

        private void InitializeComponent()
        {
            components = new Container();
            this.ServiceName = "MainService";
        }
    }
}
