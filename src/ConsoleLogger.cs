using System;
using System.IO;
using System.Reflection;

namespace Zenvatra
{
    /// <summary>
    /// Writes to the console and, once ConLogger.logfilename is set, appends the same line to
    /// "logfilename.log" in ConLogger.logpath, or beside the exe when logpath is empty.
    /// ConLogger is read at every write because LoadDefaults fills it after creating the logger.
    /// </summary>
    public class ConsoleLogger : ServerLogger
    {
        public ConsoleLogger(ServerLogLevel level) : base(level)
        {
        }

        protected override void Write(ServerLogLevel messageLevel, string format, object[] args)
        {
            // Without args the message stands as it is, since exception texts may hold braces.
            string message = (args == null || args.Length == 0) ? format : String.Format(format, args);
            Console.WriteLine(message);

            if (String.IsNullOrEmpty(ConLogger.logfilename))
                return;
            string dir = String.IsNullOrEmpty(ConLogger.logpath)
                ? Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)
                : ConLogger.logpath;
            try
            {
                File.AppendAllText(Path.Combine(dir, ConLogger.logfilename + ".log"),
                    String.Format("{0:yyyy-MM-dd HH:mm:ss} {1,-7} {2}{3}", DateTime.Now, messageLevel, message, Environment.NewLine));
            }
            catch (Exception e)
            {
                Console.WriteLine("Log file: {0}", e.Message);
            }
        }
    }
}
