/*
 * Windows service that starts the SMSSender loop in OnStart and stops its timer in OnStop, passing
 * status messages to GeneralLog. A failure inside load, such as an unusable SyncInterval, is
 * caught in OnStart, so the timer never starts and the service still reports started.
 */
using System;
using System.ServiceProcess;

namespace ws_whatsapp
{
    public partial class Service1 : ServiceBase
    {

        SMSSender ss = new SMSSender();
        DataLog dl = new DataLog();
        public Service1()
        {
            InitializeComponent();
         }
       
        protected override void OnStart(string[] args)
        {
            try
            {
               
                ss.load();
                dl.strPrefix = "Status";
                dl.GeneralLog("Application Statred on " + DateTime.Now);
            }
            catch (Exception er)
            {
                dl.strPrefix = "Error";
                dl.GeneralLog(er.GetBaseException().ToString());
            }

        }

       

        protected override void OnStop()
        {
            dl.strPrefix = "Status";
            dl.GeneralLog("Application Stoped on" + DateTime.Now);
            ss.stop_App();

        }
    }
}
