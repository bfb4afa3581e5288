/*
 * Checks two database helpers. A table written with DBBackupWriter must come back from
 * DBBackupReader with the same names, types and values. NullTransaction must accept every commit
 * and rollback call without changing its id. The backup test writes into a fresh temporary
 * directory and deletes it in a finally block, so a failed assertion leaves no files behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using DigitalRuby.IPBanProShared;

using Microsoft.EntityFrameworkCore.Storage;

using Xunit;

namespace Security.Tests
{
    public class DbToolsTests
    {
        /// <summary>
        /// A table with a column of each type DbTypeMap maps, one row of values and one of nulls, comes back from
        /// DBBackupReader as DBBackupWriter wrote it.
        /// </summary>
        [Fact]
        public void BackupRoundTripsEveryMappedType()
        {
            object[] row =
            {
                (byte)200, (sbyte)-5, (short)-300, (ushort)65000, -70000, uint.MaxValue, long.MinValue, ulong.MaxValue,
                1.5f, -2.25, 12345.678m, true, "text ü", 'x', Guid.NewGuid(), new DateTime(2024, 2, 29, 13, 14, 15),
                new DateTimeOffset(2024, 2, 29, 13, 14, 15, TimeSpan.FromHours(2)), new byte[] { 1, 2, 3 }
            };
            // Each column's type name comes from its own value, so index i of types, columns and
            // row all describe column c{i}; for example, c3 holds (ushort)65000 and is typed
            // System.UInt16.
            string[] types = row.Select(v => v.GetType().FullName).ToArray();
            string[] columns = types.Select((t, i) => "c" + i).ToArray();
            // The lookup results are not used; a lookup that throws fails the test here, before
            // any file is written.
            foreach (Type type in row.Select(v => v.GetType()))
            {
                DbTypeMap.GetDbType(type);
            }
            string dir = Directory.CreateTempSubdirectory("backup").FullName;
            try
            {
                using (DBBackupWriter writer = new DBBackupWriter(dir))
                {
                    writer.BeginTable("things", columns, types, "notes");
                    for (int i = 0; i < row.Length; i++)
                    {
                        writer.WriteItem(i, row[i]);
                    }
                    for (int i = 0; i < row.Length; i++)
                    {
                        // The second row alternates null in even columns and DBNull.Value in odd
                        // ones, and the reader must return DBNull.Value for both.
                        writer.WriteItem(i, i % 2 == 0 ? null : DBNull.Value);
                    }
                    writer.EndTable();
                }

                List<object[]> rows = new List<object[]>();
                using DBBackupReader reader = new DBBackupReader();
                // Every entry, including the start and end markers, repeats the table name,
                // columns and types, so those are checked on each entry while only data entries
                // are collected.
                foreach (var entry in reader.Read(dir, "things"))
                {
                    Assert.Equal("things", entry.TableName);
                    Assert.Equal(columns, entry.TableColumns);
                    Assert.Equal(types, entry.Types);
                    if (!entry.StartTable && !entry.EndTable)
                    {
                        rows.Add(entry.Items.ToArray());
                    }
                }
                Assert.Equal(2, rows.Count);
                Assert.Equal(row, rows[0]);
                Assert.All(rows[1], v => Assert.Equal(DBNull.Value, v));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// Code written against a transaction runs as is with NullTransaction: every call does nothing and its id
        /// stays the same for the transaction's life.
        /// </summary>
        [Fact]
        public async Task NullTransactionStandsInForATransaction()
        {
            await using IDbContextTransaction transaction = new NullTransaction();
            Guid id = transaction.TransactionId;
            transaction.Commit();
            await transaction.CommitAsync();
            transaction.Rollback();
            await transaction.RollbackAsync();
            Assert.Equal(id, transaction.TransactionId);
        }
    }
}
