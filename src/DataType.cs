/*
 * Numeric codes tagging a value's kind; minus one means undefined.
 */
namespace talmeTor.Chameleon
{
    public enum DataType
    {
        StringType   = 0,
        IntegerType  = 1,
        DoubleType   = 2,
        DateTimeType = 4,
        UndefinedType = -1
    }
}
