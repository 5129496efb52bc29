/*
 * Sets up log4net with a log file name unique to each run, then starts the TCP handler's timer
 * logic by calling it directly. The process is kept alive with an endless sleep loop. An exception
 * during setup is logged and ends Main.
 */
using System;
using System.Reflection;
using System.ServiceProcess;
using log4net;
using log4net.Config;
using TCPHandlerWinService.Extensions;

namespace TCPHandlerWinService
{
    public static class Program 
    {
        public static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        static void ConfigureLog4Net()
        {
            // The file name embeds the start time, so each run writes a separate log file.
            var filename = string.Format("TCPHandler_{0}", DateTime.Now.ToString("yyyy.MM.dd.HH.mm.ss"));

            // Set before XmlConfigurator.Configure, so a configuration that reads this global
            // property finds it.
            log4net.GlobalContext.Properties["LogFileName"] = filename;

            XmlConfigurator.Configure();

            Logger.Log("OnStart - log4net - Configured", LoggerExt.LogExtType.Info);
        }
        static void Main()
        {
            try
            {
                ConfigureLog4Net();
                var tcpHandler = new TCPHandler();
                // OnStart only arms a timer and returns, so the loop below is what keeps the
                // process running while timer ticks fire on pool threads.
                tcpHandler.CallOnStart();
                while (true)
                {
                    System.Threading.Thread.Sleep(1000);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, LoggerExt.LogExtType.Debug);
            }
        }
    }
}
