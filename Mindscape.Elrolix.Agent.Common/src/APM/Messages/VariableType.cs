namespace Mindscape.Elrolix.APM.Messages;

/// <summary>
/// The type of a captured argument or return value. Int/TypeString/ArrayByteType are the older
/// names of DotNet_Int32/String/Native_ArrayByte.
/// </summary>
public enum VariableType
{
    Null = 0,
    Other = 1,
    Object = 2,
    String = 3,
    TypeString = String,
    DotNet_Int32 = 4,
    Int = DotNet_Int32,
    DotNet_Int64 = 5,
    Array = 6,
    Native_ArrayByte = 7,
    ArrayByteType = Native_ArrayByte
}
