/*
 * Indeterminate is the zero value, so it is the enum's default.
 */
namespace Keysight.SmartInstaller.Models;

public enum ProgressState
{
    Indeterminate,

    Failed,

    Success

}
