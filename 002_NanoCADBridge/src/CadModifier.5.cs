namespace NanoCADBridge;

internal static partial class CadModifier
{
}
