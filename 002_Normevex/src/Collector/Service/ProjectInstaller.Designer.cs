using System.Windows.Forms;
namespace Collector.Service {
    [System.ComponentModel.RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer {

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public ProjectInstaller(string serviceName)
        {
            InitializeComponent(serviceName);
        }

        public ProjectInstaller() : this(string.Empty) { }

        public string ServiceName
        {
            get
            {
                return this.collectorServiceInstaller.ServiceName;
            }

        }

        #region Component Designer generated code

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        ///  Required method for Designer support - do not modify
        ///  the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent(string serviceName)
        {
            this.collectorServiceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.collectorServiceInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // collectorServiceProcessInstaller
            // 
            this.collectorServiceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.NetworkService;
            this.collectorServiceProcessInstaller.Password = null;
            this.collectorServiceProcessInstaller.Username = null;
            // 
            // collectorServiceInstaller
            //
            this.collectorServiceInstaller.ServiceName = serviceName;
            this.collectorServiceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {this.collectorServiceProcessInstaller,
            this.collectorServiceInstaller});
        }

        #endregion

        private System.ServiceProcess.ServiceProcessInstaller collectorServiceProcessInstaller;
        private System.ServiceProcess.ServiceInstaller collectorServiceInstaller;
    }
}
