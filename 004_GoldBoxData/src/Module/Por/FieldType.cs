/*
 * Numbers seven field kinds explicitly, from 0 through 6.
 */
namespace GoldBox.Data.Module.Por;

public enum FieldType
{
    U8 = 0,
    S8 = 1,
    U16 = 2,
    U32 = 3,
    Sixty = 4,
    PString = 5,
    Bytes = 6,
}
