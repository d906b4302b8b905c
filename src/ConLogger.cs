/*
 * Keeps five string settings and one integer in static storage that every caller in the process
 * shares. Each string property reads and writes its own private backing field.
 */
namespace Zenvatra
{
    /// <summary>
    /// Holds logging settings only and writes nothing itself.
    /// </summary>
    public static class ConLogger
    {
        /// <summary>
        /// Each backing field starts as an empty string, so a getter returns null only after a
        /// caller assigns null.
        /// </summary>
        private static string _Logname=string.Empty;
        private static string _Logcache=string.Empty;
        private static string _Logpath=string.Empty;
        private static string _Errorlog=string.Empty;
        private static string _Logfilename=string.Empty;

        /// <summary>
        /// This is an auto-property that holds 0 until it is set, and nothing here limits its
        /// range.
        /// </summary>
        public static int loglength {get;set;}

        public static string logname
        {
            set { _Logname = value; }
            get { return _Logname; }
        }

        public static string logcache
        {
            set { _Logcache = value; }
            get { return _Logcache; }
        }

        public static string logpath
        {
            set { _Logpath = value; }
            get { return _Logpath; }
        }

        public static string errorlog
        {
            set { _Errorlog = value; }
            get { return _Errorlog; }
        }

        public static string logfilename
        {
            set { _Logfilename = value; }
            get { return _Logfilename; }
        }
    }
}
