/*
 * Tests the TCPHandler service and its logger extension. Log events go to an in-memory log4net
 * appender. Sent mail is found by diffing the Maildir's file list before and after each action.
 * One test runs the built service under mono and watches its log and mail files. Another calls the
 * private timer handler by reflection and makes one send fail by pointing SMTP at an unused port.
 * The rest check the level and text that Logger.Log produces.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Configuration;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using TCPHandlerWinService.Extensions;
using Xunit;

namespace TCPHandlerWinService.Tests
{
    // One class, so the tests run one after another: they share log4net's repository and the Maildir.
    public class TCPHandlerTests
    {
        /// <summary>
        /// Holds every log4net event raised in this process; the constructor clears it before each
        /// test, so GetEvents sees only that test's events.
        /// </summary>
        private static readonly MemoryAppender Memory = new MemoryAppender();
        /// <summary>
        /// The Maildir's "new" folder, four levels above the test binaries, where each delivered
        /// message appears as a file.
        /// </summary>
        private static readonly string Mails = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/run/mail/new");

        static TCPHandlerTests()
        {
            // Runs once, sending root logger output to Memory.
            BasicConfigurator.Configure(Memory);
        }

        public TCPHandlerTests()
        {
            Memory.Clear();
        }

        private static string[] Files(string folder, string pattern)
        {
            // Returns an empty array for a missing folder, so a snapshot taken before any log or
            // mail exists still works.
            return Directory.Exists(folder) ? Directory.GetFiles(folder, pattern) : new string[0];
        }

        private static string Read(string path)
        {
            // FileShare.ReadWrite lets this open a file that the running service still holds open
            // for writing.
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public void StartLogsAndMailsTheExternalIpOnce()
        {
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            var logs = Path.Combine(folder, "Logs");
            // Snapshots taken before start, so Except leaves only the files this run created.
            var oldLogs = Files(logs, "TCPHandler_*.log");
            var oldMails = Files(Mails, "*");
            // The working directory is the test output folder, so the service writes its Logs
            // folder there.
            var process = Process.Start(new ProcessStartInfo("mono", "TCPHandlerWinService.exe") { WorkingDirectory = folder, UseShellExecute = false });
            try
            {
                var newMails = new string[0];
                // Polls every 200 ms for up to 30 s and stops at the first new mail; if none
                // arrives, Assert.Single below fails on the empty array.
                for (var end = DateTime.Now.AddSeconds(30); DateTime.Now < end && newMails.Length == 0; Thread.Sleep(200))
                {
                    newMails = Files(Mails, "*").Except(oldMails).ToArray();
                }

                // The log line is written at start, before the first tick can mail.
                Assert.Contains("INFO OnStart - log4net - Configured", Read(Assert.Single(Files(logs, "TCPHandler_*.log").Except(oldLogs))));
                var mail = Read(Assert.Single(newMails));
                Assert.Contains("From: service@example.com", mail);
                Assert.Contains("To: admin@example.com", mail);
                Assert.Contains("Subject: External IP Changed!", mail);
                Assert.Contains("The IP Address is: 127.0.0.1", mail);

                // Two more intervals of CheckIntervalSeconds (5) with the same address: no more mail.
                Thread.Sleep(11000);
                // Still exactly one new file after about two more ticks.
                Assert.Single(Files(Mails, "*").Except(oldMails));
            }
            finally
            {
                // Runs even when an assertion fails, so the service process does not outlive the
                // test.
                process.Kill();
            }
        }

        [Fact]
        public void ChangeIsMailedOnTheNextTickWhenItsSendFailed()
        {
            var oldMails = Files(Mails, "*");
            var handler = new TCPHandler();
            var tick = typeof(TCPHandler).GetMethod("OnTimedEvent", BindingFlags.NonPublic | BindingFlags.Instance);
            var smtp = (SmtpSection)ConfigurationManager.GetSection("system.net/mailSettings/smtp");
            var port = smtp.Network.Port;
            // Binding port 0 lets the OS pick a free loopback port; stopping releases it, leaving
            // a port with no listener.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            listener.Stop();
            smtp.Network.Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            try
            {
                // No mail server on that port: the send fails.
                Assert.Throws<TargetInvocationException>(() => tick.Invoke(handler, new object[] { null, null }));
            }
            finally
            {
                // Restored before the second tick so that tick reaches the configured mail server.
                smtp.Network.Port = port;
            }

            // The address is unchanged, yet exactly one mail is expected, because the failed send
            // did not count as notified.
            tick.Invoke(handler, new object[] { null, null });

            Assert.Contains("The IP Address is: 127.0.0.1", Read(Assert.Single(Files(Mails, "*").Except(oldMails))));
        }

        [Fact]
        public void StopLogsShuttingDownAtError()
        {
            new TCPHandler().Stop();

            var logged = Assert.Single(Memory.GetEvents());
            Assert.Equal(Level.Error, logged.Level);
            Assert.Equal("Shutting Down", logged.RenderedMessage);
        }

        [Fact]
        public void LogReachesTheLevelOfItsTypeAndErrorForAnUndefinedType()
        {
            // 99 names no member, which should fall back to Error.
            var types = new[] { LoggerExt.LogExtType.Error, LoggerExt.LogExtType.Fatal, LoggerExt.LogExtType.Debug, LoggerExt.LogExtType.Info, LoggerExt.LogExtType.Warn, (LoggerExt.LogExtType)99 };
            foreach (var type in types)
            {
                Program.Logger.Log(type.ToString(), type);
            }

            // Events come back in call order, so levels are compared position by position.
            Assert.Equal(new[] { Level.Error, Level.Fatal, Level.Debug, Level.Info, Level.Warn, Level.Error }, Memory.GetEvents().Select(e => e.Level));
        }

        [Fact]
        public void LogOfAnExceptionCarriesItsMessageTypeAndStackTrace()
        {
            // A real throw gives the exception a non-null StackTrace to check.
            var ex = Assert.Throws<FormatException>(() => int.Parse("abc"));

            Program.Logger.Log(ex, LoggerExt.LogExtType.Error);

            var text = Assert.Single(Memory.GetEvents()).RenderedMessage;
            Assert.Contains("Message:" + ex.Message + " - Type:System.FormatException", text);
            Assert.Contains("StackTrace" + ex.StackTrace, text);
        }
    }
}
