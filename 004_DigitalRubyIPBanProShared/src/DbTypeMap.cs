/*
 * Looks up an ADO.NET DbType for a CLR type and a fixed size for a DbType, using two dictionaries
 * that the static constructor fills once. Nullable value types map to the same DbType as their
 * underlying type. For example, GetDbTypeSize(GetDbType(typeof(int?))) goes int? to Int32 to 4.
 */
using System;
using System.Collections.Generic;
using System.Data;

using DigitalRuby.IPBanCore;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Eye-sore awkwardness to map a type to a db type object.
    /// This class is not pretty! If you know of a prettier way
    /// to accomplish this, please let me know.
    /// </summary>
    public class DbTypeMap
    {
        /// <summary>
        /// Only the exact types added below are keys. Enums, arrays other than byte[] and any other
        /// type are absent, so GetDbType throws for them.
        /// </summary>
        private static readonly Dictionary<Type, DbType> dbTypeMap;
        /// <summary>
        /// Sizes are fixed per DbType; for String, StringFixedLength and Binary they stay the same
        /// whatever the length of the actual value.
        /// </summary>
        private static readonly Dictionary<DbType, int> dbTypeSizeMap;

        static DbTypeMap()
        {
            dbTypeMap = new Dictionary<Type, DbType>();
            dbTypeSizeMap = new Dictionary<DbType, int>();
            // An exception here is logged rather than rethrown, so the class still initializes,
            // but the maps keep only the entries added before the failure.
            try
            {
                dbTypeMap[typeof(byte)] = DbType.Byte;
                dbTypeMap[typeof(sbyte)] = DbType.SByte;
                dbTypeMap[typeof(short)] = DbType.Int16;
                dbTypeMap[typeof(ushort)] = DbType.UInt16;
                dbTypeMap[typeof(int)] = DbType.Int32;
                dbTypeMap[typeof(uint)] = DbType.UInt32;
                dbTypeMap[typeof(long)] = DbType.Int64;
                dbTypeMap[typeof(ulong)] = DbType.UInt64;
                dbTypeMap[typeof(float)] = DbType.Single;
                dbTypeMap[typeof(double)] = DbType.Double;
                dbTypeMap[typeof(decimal)] = DbType.Decimal;
                dbTypeMap[typeof(bool)] = DbType.Boolean;
                dbTypeMap[typeof(string)] = DbType.String;
                // char maps to a fixed-length string, so its size lookup returns the 4000 set for
                // StringFixedLength rather than the width of a char.
                dbTypeMap[typeof(char)] = DbType.StringFixedLength;
                dbTypeMap[typeof(Guid)] = DbType.Guid;
                dbTypeMap[typeof(DateTime)] = DbType.DateTime;
                dbTypeMap[typeof(DateTimeOffset)] = DbType.DateTimeOffset;
                dbTypeMap[typeof(byte[])] = DbType.Binary;
                dbTypeMap[typeof(byte?)] = DbType.Byte;
                dbTypeMap[typeof(sbyte?)] = DbType.SByte;
                dbTypeMap[typeof(short?)] = DbType.Int16;
                dbTypeMap[typeof(ushort?)] = DbType.UInt16;
                dbTypeMap[typeof(int?)] = DbType.Int32;
                dbTypeMap[typeof(uint?)] = DbType.UInt32;
                dbTypeMap[typeof(long?)] = DbType.Int64;
                dbTypeMap[typeof(ulong?)] = DbType.UInt64;
                dbTypeMap[typeof(float?)] = DbType.Single;
                dbTypeMap[typeof(double?)] = DbType.Double;
                dbTypeMap[typeof(decimal?)] = DbType.Decimal;
                dbTypeMap[typeof(bool?)] = DbType.Boolean;
                dbTypeMap[typeof(char?)] = DbType.StringFixedLength;
                dbTypeMap[typeof(Guid?)] = DbType.Guid;
                dbTypeMap[typeof(DateTime?)] = DbType.DateTime;
                dbTypeMap[typeof(DateTimeOffset?)] = DbType.DateTimeOffset;

                dbTypeSizeMap[DbType.Byte] = 1;
                dbTypeSizeMap[DbType.SByte] = 1;
                dbTypeSizeMap[DbType.Int16] = 2;
                dbTypeSizeMap[DbType.UInt16] = 2;
                dbTypeSizeMap[DbType.Int32] = 4;
                dbTypeSizeMap[DbType.UInt32] = 4;
                dbTypeSizeMap[DbType.Int64] = 8;
                dbTypeSizeMap[DbType.UInt64] = 8;
                dbTypeSizeMap[DbType.Single] = 4;
                dbTypeSizeMap[DbType.Double] = 8;
                dbTypeSizeMap[DbType.Decimal] = 16;
                dbTypeSizeMap[DbType.Boolean] = 1;
                dbTypeSizeMap[DbType.Guid] = 16;
                dbTypeSizeMap[DbType.DateTime] = 8;
                dbTypeSizeMap[DbType.DateTimeOffset] = 8;

                dbTypeSizeMap[DbType.StringFixedLength] = 4000;
                dbTypeSizeMap[DbType.String] = 4000;
                dbTypeSizeMap[DbType.Binary] = 8000;
            }
            catch (Exception ex)
            {
                Logger.Error("Error in DbTypeMap static constructor", ex);
            }
        }

        /// <summary>
        /// Get DbType given a .NET type
        /// </summary>
        /// <param name="type">Type</param>
        /// <returns>DbType</returns>
        public static DbType GetDbType(Type type)
        {
            // The dictionary indexer throws KeyNotFoundException for an unmapped type and
            // ArgumentNullException for null.
            return dbTypeMap[type];
        }

        /// <summary>
        /// Get the size of a given db type, in bytes
        /// </summary>
        /// <param name="type">DbType</param>
        /// <returns>Size</returns>
        public static int GetDbTypeSize(DbType type)
        {
            // DbType values with no entry here, such as Time or Currency, throw
            // KeyNotFoundException.
            return dbTypeSizeMap[type];
        }
    }
}
