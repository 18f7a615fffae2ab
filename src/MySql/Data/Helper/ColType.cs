/*
 * Enumerates column value kinds, Text through BLOB, with fixed integer codes zero to four.
 */
using MySql.Data.MySqlClient;

namespace MySql.Data.Helper
{
    /// <summary>
    /// 列类型
    /// </summary>
    public enum ColType
    {
        Text = 0,
        DateTime = 1,
        Integer = 2,
        Decimal = 3,
        BLOB = 4
    }

}
