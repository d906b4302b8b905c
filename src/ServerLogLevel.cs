namespace Zenvatra
{
    /// <summary>
    /// Ordered from the fewest messages to the most, so the number under "debug" in config.ini
    /// picks a level: 0 None through 5 Debug.
    /// </summary>
    public enum ServerLogLevel
    {
        None = 0,
        Error = 1,
        Warn = 2,
        Info = 3,
        Verbose = 4,
        Debug = 5
    }
}
