/*
 * Distinguishes generic files from 32-bit (PE32) and 64-bit (PE32+) executable images.
 */
namespace Keysight.SmartInstaller;

public enum Format
{
    Generic,
    PE32,
    PE32Plus,
}
