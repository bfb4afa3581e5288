/*
 * Writes each table to its own gzip-compressed binary file, path/table.bak.gz, in the layout
 * DBBackupReader reads back. BeginTable writes the header: the table name, the column count, a
 * name and a type for each column, and the notes. Then WriteItem is called for every column of
 * every row, in column order, and EndTable or Dispose closes the file. The writer and types fields
 * belong to the open table and are replaced by each BeginTable, so only one table is written at a
 * time. Rows have no delimiter, so the reader depends on every column being written in order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

using DigitalRuby.IPBanCore;

namespace DigitalRuby.IPBanProShared
{
    public class DBBackupWriter : IDisposable
    {
        private readonly string path;
        private BinaryWriter writer;
        private IReadOnlyList<string> types;

        public DBBackupWriter(string path)
        {
            this.path = path;
        }

        public void Dispose()
        {
            writer?.Close();
        }

        public void BeginTable(string table, IReadOnlyList<string> columns, IReadOnlyList<string> types, string notes)
        {
            if (columns.Count != types.Count)
            {
                throw new ArgumentException("Columns and types count must match");
            }
            // Closes the previous table's file if EndTable was not called for it.
            writer?.Close();
            this.types = types;
            string tablePath = Path.Combine(path, table + ".bak.gz");
            // File.Create replaces any existing backup of the same table.
            var stream = new GZipStream(File.Create(tablePath), CompressionLevel.Optimal, false);
            writer = new BinaryWriter(stream, Encoding.UTF8, false);
            writer.Write(table);
            writer.Write(columns.Count);
            for (int i = 0; i < columns.Count; i++)
            {
                writer.Write(columns[i]);
                writer.Write(types[i]);
            }
            writer.Write(notes ?? string.Empty);
        }

        /// <summary>
        /// The index only chooses the column's type from the last BeginTable and is not written to
        /// the file, so the order of the calls alone sets which column a value belongs to.
        /// </summary>
        public void WriteItem(int index, object obj)
        {
            string type = types[index];
            if (obj == null || obj is DBNull)
            {
                // indicate to reader this is null
                writer.Write((byte)1);
                return;
            }

            // not null, indicate to reader there is data to be read
            writer.Write((byte)0);
            switch (type.ToLowerInvariant())
            {
                case "system.string":
                    writer.Write(obj as string);
                    break;
                case "system.datetime":
                    writer.Write(((DateTime)obj).Ticks);
                    break;
                case "system.byte[]":
                    writer.Write7BitEncodedInt32((obj as byte[]).Length);
                    writer.Write(obj as byte[]);
                    break;
                case "system.byte":
                case "system.sbyte":
                case "system.boolean":
                    // Booleans and sbytes are stored as one byte, unsigned values as the signed type of their
                    // size, keeping their bits; the reader turns them back into the column's type.
                    writer.Write(unchecked((byte)Convert.ToInt64(obj)));
                    break;
                case "system.int16":
                case "system.uint16":
                    writer.Write(unchecked((short)Convert.ToInt64(obj)));
                    break;
                case "system.int32":
                case "system.uint32":
                    // Written as a 7-bit encoded int; negative values, including uints above
                    // int.MaxValue after the cast, take five bytes.
                    writer.Write7BitEncodedInt32(unchecked((int)Convert.ToInt64(obj)));
                    break;
                case "system.int64":
                case "system.uint64":
                    // A ulong is cast directly because Convert.ToInt64 throws for values above
                    // long.MaxValue; the unchecked cast keeps the bits for the reader to turn
                    // back.
                    writer.Write7BitEncodedInt64(obj is ulong u ? unchecked((long)u) : Convert.ToInt64(obj));
                    break;
                case "system.single":
                    // Unboxing casts need the exact boxed type; a double handed to a System.Single
                    // column throws InvalidCastException.
                    writer.Write((float)obj);
                    break;
                case "system.double":
                    writer.Write((double)obj);
                    break;
                case "system.decimal":
                    writer.Write((decimal)obj);
                    break;
                case "system.char":
                    writer.Write((char)obj);
                    break;
                case "system.datetimeoffset":
                    // Stored as local ticks followed by offset ticks, the two values the reader
                    // passes to the DateTimeOffset constructor.
                    writer.Write(((DateTimeOffset)obj).Ticks);
                    writer.Write(((DateTimeOffset)obj).Offset.Ticks);
                    break;
                case "system.guid":
                    writer.Write(((Guid)obj).ToByteArray());
                    break;
                default:
                    throw new ArgumentException("Unsupported backup type " + type);
            }
        }

        public void EndTable()
        {
            // Disposing flushes the gzip stream so the file ends cleanly, and the reader relies on
            // that end of stream to find the last row.
            writer?.Dispose();
        }
    }
}
