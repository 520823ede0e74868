/*
 * Holds an address and size pair, laid out sequentially as two 32-bit integers.
 */
using System.Runtime.InteropServices;

namespace Keysight.SmartInstaller;

[StructLayout(LayoutKind.Sequential)]
public struct DataDirectory
{
    public int VirtualAddress;
    public int Size;
}
