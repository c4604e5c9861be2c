/*
 * Runs MainService as a Windows service. It first hooks the AppDomain's unhandled-exception event,
 * so that any Exception reaching it is written to the log through Utils.Log.
 */
using System;
using System.ServiceProcess;

namespace Fentevan.Twain.Service
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点:
        /// </summary>
        static void Main()
        {
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            ServiceBase.Run(new MainService());
        }


        #region 全局事件

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (e.ExceptionObject != null && e.ExceptionObject is Exception)
            {
                Utils.Log((Exception)e.ExceptionObject);
            }
        }

        #endregion
    }
}
