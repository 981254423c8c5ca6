using Melravia.PureAccess.ADPod.Core;
using Melravia.PureAccess.ADPod.Common;
using log4net.Config;


namespace UIService
{
    /// <summary>
    /// Windows service host that configures logging and runs the MainService worker on its own
    /// thread between start and stop.
    /// </summary>
    public class Main : System.ServiceProcess.ServiceBase
    {
        private MainService _mainService;
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Initializes a new instance of the <see cref="Main"/> class. 
        /// </summary>
        public Main()
        {
            InitializeComponent();

            // Load LOGger Configuration  
            XmlConfigurator.Configure();

            _mainService = new MainService();
        }

        /// <summary>
        /// Starts the service in process.  
        /// </summary>
        /// <param name="args">The args.</param>
        protected override void OnStart(string[] args)
        {
            LogUtil.Info("Starting...");
            // Starts the worker on its own thread so OnStart returns to the service control
            // manager instead of blocking.
            _mainService.StartInThread();
            LogUtil.Info("Started...");
        }
        /// <summary>
        /// Stops the Pure Access AD Pod service.
        /// </summary>
        protected override void OnStop()
        {
            LogUtil.Info("Stopping...");
            _mainService.Stop();
            LogUtil.Info("Stopped...");
        }


        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing"> true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // Only managed components are released when disposing; base disposal always runs.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        private void InitializeComponent()
        {
            this.ServiceName = "Pure Access AD Pod";
        }
    }
}
