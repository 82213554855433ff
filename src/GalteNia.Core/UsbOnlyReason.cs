/*
 * None is the zero value, so an unset reason reads as None.
 */
namespace GalteNia.Core;

public enum UsbOnlyReason
{
    None,
    DebuggingOff,
    Driver,
    WrongDriver,
    NotAnswering,
}
