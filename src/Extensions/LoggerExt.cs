/*
 * Routes a message to the log4net ILog method that matches a five-value severity enum. The
 * exception overload turns an exception into multi-line text: message, type, inner exception,
 * stack trace, and the method and line of the trace's first frame. It then logs that text through
 * the same severity mapping.
 */
using System;
using System.Diagnostics;

using log4net;

namespace TCPHandlerWinService.Extensions
{
    public static class LoggerExt
    {
        public enum LogExtType
        {
            Error,
            Fatal,
            Debug,
            Info,
            Warn
        }

        public static void Log(this ILog log, string message, LogExtType type)
        {
            switch (type)
            {
                case LogExtType.Error:
                    log.Error(message);
                    break;
                case LogExtType.Fatal:
                    log.Fatal(message);
                    break;
                case LogExtType.Debug:
                    log.Debug(message);
                    break;
                case LogExtType.Info:
                    log.Info(message);
                    break;
                case LogExtType.Warn:
                    log.Warn(message);
                    break;
                // Values outside the five named members, such as a cast (LogExtType)7, are logged
                // as Error.
                default:
                    log.Error(message);
                    break;
            }
        }

        public static void Log(this ILog log, Exception ex, LogExtType type)
        {
            Log(log, GetFormatedException(ex), type);
        }

        private static string GetFormatedException(Exception ex)
        {
            // Passing true asks for file information, without which GetFileLineNumber returns 0.
            // Frame 0 is the top frame of the exception's trace.
            var st = new StackTrace(ex, true);
            //Get the first stack frame
            var frame = st.GetFrame(0);
            //Get the Source Line Number
            var lineNumber = frame.GetFileLineNumber();
                 
            return string.Format("Message:{0} - Type:{1}\nInnerException:{2}\nStackTrace{3}\nFileName:{4}\nLineNumber:{5}\n", ex.Message, ex.GetType(), ex.InnerException, ex.StackTrace, frame.GetMethod(), lineNumber);
        }
    }
}
