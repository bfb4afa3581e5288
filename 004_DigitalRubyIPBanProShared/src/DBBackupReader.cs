/*
 * Reads table backups stored as gzip-compressed binary files, one per table, named table.bak.gz,
 * in the layout DBBackupWriter produces. Read opens the tables lazily and in order. For each table
 * it yields a start entry carrying the header, then one entry per row, then an end entry. One
 * entry object and one items list serve the whole table and are overwritten for each row, so
 * callers must copy values before moving on. Rows carry no count or end marker; a table ends at
 * the first end-of-stream met while reading a row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

using DigitalRuby.IPBanCore;

namespace DigitalRuby.IPBanProShared
{
    public class DBBackupReader : IDisposable
    {
        /// <summary>
        /// Entry returned from reader
        /// </summary>
        public class DBBackupReaderEntry
        {
            public string TableName { get; }
            public IReadOnlyList<string> TableColumns { get; }
            public IReadOnlyList<object> Items { get; }
            public IReadOnlyList<string> Types { get; }
            public bool StartTable { get; internal set; }
            public bool EndTable { get; internal set; }
            /// <summary>
            /// Rows yielded so far for this table; on the end entry it equals the number of rows
            /// read.
            /// </summary>
            public long Count { get; internal set; }

            internal DBBackupReaderEntry(string table, IReadOnlyList<string> columns, IReadOnlyList<object> items, IReadOnlyList<string> types)
            {
                TableName = table;
                TableColumns = columns;
                Items = items;
                Types = types;
            }
        }

        /// <summary>
        /// Nothing to release here: each file and its streams are opened and closed inside the
        /// iteration in Read.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Read a backup
        /// </summary>
        /// <param name="path">Directory path - backup files should be <table_name>.bak.gz</param>
        /// <param name="tables">Tables to read</param>
        /// <returns>Enumerator for reading all the entries for all the table names requested</returns>
        public IEnumerable<DBBackupReaderEntry> Read(string path, params string[] tables)
        {
            foreach (string table in tables)
            {
                // A table's file is only opened when enumeration reaches that table, so a missing
                // file throws at that point, after earlier tables have been yielded.
                string tablePath = Path.Combine(path, table + ".bak.gz");
                using FileStream fs = File.OpenRead(tablePath);
                using GZipStream gzip = new GZipStream(fs, CompressionMode.Decompress, false);
                using BinaryReader reader = new BinaryReader(gzip, Encoding.UTF8, false);
                string tableName = reader.ReadString();
                // This count is the number of columns, not rows.
                int count = reader.ReadInt32();
                List<object> items = new List<object>(count);
                List<string> names = new List<string>();
                List<string> types = new List<string>();
                for (int i = 0; i < count; i++)
                {
                    names.Add(reader.ReadString());
                    types.Add(reader.ReadString());
                    // Items begin as DBNull so the start entry has a value in every column slot.
                    items.Add(DBNull.Value);
                }
                // Read to move the stream past the header's notes string to the first row.
                string notes = reader.ReadString();
                var entry = new DBBackupReaderEntry(tableName, names, items, types) { StartTable = true };
                yield return entry;
                // Runs when the caller asks for the next entry, so row entries are not flagged as
                // the table start.
                entry.StartTable = false;
                while (true)
                {
                    try
                    {
                        for (int i = 0; i < count; i++)
                        {
                            // each column is kind enough to first tell us if its a DBNull or not
                            if (reader.ReadByte() == 1)
                            {
                                items[i] = DBNull.Value;
                                continue;
                            }
                            // Type names are matched case-insensitively. Unsigned columns come
                            // back from the signed value of the same size, with the bits kept: a
                            // uint of 4000000000 stored as -294967296 reads back as 4000000000.
                            switch (types[i].ToLowerInvariant())
                            {
                                case "system.string":
                                    items[i] = reader.ReadString();
                                    break;
                                case "system.datetime":
                                    // Only ticks are stored, so the DateTime comes back with an
                                    // unspecified Kind.
                                    items[i] = new DateTime(reader.ReadInt64());
                                    break;
                                case "system.byte[]":
                                    items[i] = reader.ReadBytes(reader.Read7BitEncodedInt32());
                                    break;
                                case "system.byte":
                                    items[i] = reader.ReadByte();
                                    break;
                                case "system.sbyte":
                                    items[i] = unchecked((sbyte)reader.ReadByte());
                                    break;
                                case "system.boolean":
                                    items[i] = reader.ReadByte() != 0;
                                    break;
                                case "system.int16":
                                    items[i] = reader.ReadInt16();
                                    break;
                                case "system.uint16":
                                    items[i] = unchecked((ushort)reader.ReadInt16());
                                    break;
                                case "system.int32":
                                    items[i] = reader.Read7BitEncodedInt32();
                                    break;
                                case "system.uint32":
                                    items[i] = unchecked((uint)reader.Read7BitEncodedInt32());
                                    break;
                                case "system.int64":
                                    items[i] = reader.Read7BitEncodedInt64();
                                    break;
                                case "system.uint64":
                                    items[i] = unchecked((ulong)reader.Read7BitEncodedInt64());
                                    break;
                                case "system.single":
                                    items[i] = reader.ReadSingle();
                                    break;
                                case "system.double":
                                    items[i] = reader.ReadDouble();
                                    break;
                                case "system.decimal":
                                    items[i] = reader.ReadDecimal();
                                    break;
                                case "system.char":
                                    items[i] = reader.ReadChar();
                                    break;
                                case "system.datetimeoffset":
                                    items[i] = new DateTimeOffset(reader.ReadInt64(), new TimeSpan(reader.ReadInt64()));
                                    break;
                                case "system.guid":
                                    items[i] = new Guid(reader.ReadBytes(16));
                                    break;
                                default:
                                    throw new ArgumentException("Unsupported backup type " + types[i]);
                            }
                        }
                    }
                    catch (EndOfStreamException)
                    {
                        // end of the table data
                        break;
                    }
                    entry.Count++;
                    yield return entry;
                }
                // The end entry still holds the last row's values, or the initial DBNulls for a
                // table with no rows.
                entry.EndTable = true;
                yield return entry;
            }
        }
    }
}
