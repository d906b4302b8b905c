namespace Zenvatra
{
    /// <summary>
    /// Program prints these with "Bit" moved to the end, as "32Bit" or "64Bit".
    /// </summary>
    public enum SoftwareArchitecture
    {
        Bit32,
        Bit64
    }
}
