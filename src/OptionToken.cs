/*
 * Token kinds for option expressions; EOF is the zero value.
 */
namespace Keysight.SmartInstaller;

internal enum OptionToken
{
    EOF,
    Error,
    LParan,
    RParan,
    Dollar,
    Identifier,
    And,
    Or,
    Not,
}
