/*
 * A base logger that filters by level. Each named method passes its level to Log, which calls the
 * subclass's Write only when that level is at or below the configured one. None calls Write
 * directly and bypasses the filter. With level Info (3), Error, Warn and Info are written, while
 * Verbose and Debug are dropped.
 */
namespace Zenvatra
{
    public abstract class ServerLogger
    {
        protected readonly ServerLogLevel level;

        protected ServerLogger(ServerLogLevel level)
        {
            this.level = level;
        }

        /// <summary>
        /// A message is written when its level is within the configured one; None messages are
        /// always written.
        /// </summary>
        protected abstract void Write(ServerLogLevel messageLevel, string format, object[] args);

        private void Log(ServerLogLevel messageLevel, string format, object[] args)
        {
            // A configured level of None (0) lets no leveled message through, since even Error is
            // 1.
            if (messageLevel <= level)
                Write(messageLevel, format, args);
        }

        public void None(string format, params object[] args) { Write(ServerLogLevel.None, format, args); }
        public void Error(string format, params object[] args) { Log(ServerLogLevel.Error, format, args); }
        public void Warn(string format, params object[] args) { Log(ServerLogLevel.Warn, format, args); }
        public void Info(string format, params object[] args) { Log(ServerLogLevel.Info, format, args); }
        public void Verbose(string format, params object[] args) { Log(ServerLogLevel.Verbose, format, args); }
        public void Debug(string format, params object[] args) { Log(ServerLogLevel.Debug, format, args); }
    }
}
