/*
 * Lets installation tools find it through RunInstaller(true). It registers the service as
 * TwainService, set to start automatically under the LocalSystem account, with a display name and
 * description.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Fentevan.Twain.Service
{
    [RunInstaller(true)]
    public class ServiceInstaller : Installer
    {
        private IContainer components;

        public ServiceInstaller()
        {
            InitializeComponent();
        }

		#region Component Designer generated code

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
        }

        private System.ServiceProcess.ServiceInstaller serviceInstaller1;
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;

        private void InitializeComponent()
		{
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            // 
            // serviceInstaller1
            // 
            this.serviceInstaller1.Description = "用于办公系统中公文扫描。示例公司";
            this.serviceInstaller1.DisplayName = "公文模块扫描仪服务";
            this.serviceInstaller1.ServiceName = "TwainService";
            this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // 
            // ServiceInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceInstaller1,
            this.serviceProcessInstaller1});

        }
        #endregion
    }
}
