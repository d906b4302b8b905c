// Stand-in for the installer's uninstaller (unins000.exe beside the program): it only records
// that it was started, with its arguments, in $WINHOST_DIR/events.log (see WinHost.cs).
internal static class Uninstaller
{
    private static void Main(string[] args)
    {
        WinHost.LogEvent("uninstaller started {0}", string.Join(" ", args));
    }
}
