using System;
using System.ComponentModel;
using System.Configuration;
using System.Net.Mail;
using System.ServiceProcess;
using System.Timers;
using Timer = System.Timers.Timer;

namespace TCPHandlerWinService
{
    public class TCPHandler : ServiceBase
    {
        private string _ipaddress;
        private Timer aTimer = new Timer();
        private readonly object _ipaddressLock = new object();
        private IContainer components = null;

        public TCPHandler()
        {
            InitializeComponent();
        }

        public void SendResetEmail(string ipAddress)
        {
            var mail = new MailMessage
            {
                From = new MailAddress(ConfigurationManager.AppSettings["EmailAddressFrom"])
            };
            mail.To.Add(new MailAddress(ConfigurationManager.AppSettings["EmailAddressTo"]));
            mail.Subject = "External IP Changed!";
            mail.IsBodyHtml = true;
            mail.Body = "The IP Address is: " + ipAddress;

            var smtp = new SmtpClient()
            {
                EnableSsl = true
            };

            using (mail)
            using (smtp)
            {
                smtp.Send(mail);
            }
        }

        protected override void OnStart(string[] args)
        {
            // Start OnStart Logic
            try
            {
                aTimer.Elapsed += OnTimedEvent;
                // Timer.Interval is in milliseconds, so the setting's seconds are multiplied by
                // 1000. A missing or non-numeric value throws and is only logged, and the timer
                // stays off.
                aTimer.Interval = int.Parse(ConfigurationManager.AppSettings["CheckIntervalSeconds"]) * 1000;
                aTimer.Enabled = true;
            }
            catch (Exception ex)
            {
                Extensions.LoggerExt.Log(Program.Logger, ex, Extensions.LoggerExt.LogExtType.Error);
            }
            // End OnStart Logic
        }

        /// <summary>
        /// The first tick always sends an e-mail, because _ipaddress starts null. After that, mail
        /// is sent only on a change.
        /// </summary>
        private void OnTimedEvent(object sender, ElapsedEventArgs e)
        {
            // Ticks run on pool threads and may overlap, so one at a time reads and stores the
            // address.
            lock (_ipaddressLock)
            {
                var ip = IPHelper.GetExternalIp();

                if (ip == _ipaddress)
                    return;

                SendResetEmail(ip);

                // The address is stored only after the mail is sent, so a failed send is tried
                // again on the next tick.
                _ipaddress = ip;
            }
        }

        internal void CallOnStart()
        {
            // Running from Main has no service arguments, so null is passed and OnStart ignores
            // args.
            OnStart(null);
        }

        protected override void OnStop()
        {
            OnShutdown();
        }

        private void OnShutdown()
        {
            // Shutdown is logged at Error level so it appears even when the log threshold filters
            // out lower levels.
            Extensions.LoggerExt.Log(Program.Logger, "Shutting Down", Extensions.LoggerExt.LogExtType.Error);
            try
            {
            }
            catch (Exception ex)
            {
                Extensions.LoggerExt.Log(Program.Logger, ex, Extensions.LoggerExt.LogExtType.Error);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) { components.Dispose(); }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            components = new Container();
            ServiceName = "Service1";
        }

        #endregion Component Designer generated code
    }
}
