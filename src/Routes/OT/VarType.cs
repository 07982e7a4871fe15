/*
 * Lists S7 variable types, visible only inside this assembly.
 */
namespace TalroTix.Routes.OT;

internal enum VarType
{
    Bit,
    Byte,
    Word,
    DWord,
    Int,
    DInt,
    Real,
    String
}
