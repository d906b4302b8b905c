namespace Zenvatra
{
    /// <summary>
    /// The ExitWindowsEx action flags.
    /// </summary>
    public enum RestartOptions
    {
        LogOff = 0,
        ShutDown = 1,
        Reboot = 2,
        PowerOff = 8
    }
}
