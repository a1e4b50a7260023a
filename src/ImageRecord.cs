/*
 * Reads and writes the binary board file. The file holds a header naming the format, the view
 * (zoom and pan) as floats, and an item count. Each item then has an optional kind byte, four
 * float bounds, a length and its content. Read checks every field against the same limits that
 * Write enforces, and rejects truncated or trailing data. Write validates and estimates the size
 * first, then writes a temporary file beside the target and swaps it in.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Altenor
{
    /// <summary>
    /// A non-null Text marks a text item. Write then ignores Bytes, and Read leaves Bytes empty.
    /// </summary>
    public sealed record ImageRecord(byte[] Bytes, Box Bounds, string? Text = null);

    public sealed record BoardRecord(
        double Zoom, double PanX, double PanY, List<ImageRecord> Images);

    public static class BoardFile
    {
        /// <summary>
        /// Applies per image on both read and write. Text content has its own 64 KiB cap.
        /// </summary>
        internal const int MaxImageBytes = 100 * 1024 * 1024;
        const long MaxBoardBytes = 1024L * 1024 * 1024;

        /// <summary>
        /// Malformed content raises InvalidDataException. BinaryReader throws EndOfStreamException
        /// if the file ends mid-field.
        /// </summary>
        public static BoardRecord Read(string path, bool allowText = true)
        {
            if (!string.Equals(
                Path.GetExtension(path), ".altenor", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Choose a .altenor board.");
            using var stream = File.OpenRead(path);
            // Checking the size before parsing rejects oversized files without reading them.
            if (stream.Length > MaxBoardBytes)
                throw new InvalidDataException("This board is larger than 1 GB.");
            using var reader = new BinaryReader(stream, System.Text.Encoding.UTF8);
            // The header is the length-prefixed string BinaryWriter.Write(string) produces: one
            // byte 9 for the nine ASCII characters, then "altenor/1" or "altenor/2".
            byte[] header = reader.ReadBytes(10);
            // ReadBytes returns fewer bytes on a short file, so the length is checked before
            // decoding.
            string format = header.Length == 10 ? System.Text.Encoding.ASCII.GetString(header, 1, 9) : "";
            if (header.Length != 10 || header[0] != 9 ||
                (format != "altenor/1" && format != "altenor/2"))
                throw new InvalidDataException("This is not a supported .altenor board.");
            // Only "altenor/2" can hold text items, so refusing it here keeps text boards out when
            // allowText is false.
            if (format == "altenor/2" && !allowText)
                throw new InvalidDataException("This board contains text. Open it in mdboard pro.");
            // The view is stored as floats. Writing 0.02 yields about 0.0199999996, so the lower
            // bound sits just below 0.02 and the return clamps the value back up.
            double z = reader.ReadSingle(), px = reader.ReadSingle(), py = reader.ReadSingle();
            if (!double.IsFinite(z) || z < 0.01999999 || z > 10 ||
                !Position(px) || !Position(py))
                throw new InvalidDataException("The saved view is invalid.");
            int count = reader.ReadInt32();
            // This matches Write's cap of 10000 items.
            if (count < 0 || count > 10000)
                throw new InvalidDataException("The image count is invalid.");
            var list = new List<ImageRecord>(count);
            for (int i = 0; i < count; i++)
            {
                // "altenor/1" has no kind byte per item, so every item there is an image (kind 0).
                int kind = format == "altenor/2" ? reader.ReadByte() : 0;
                // Kind 0 is an image and kind 1 is text. ReadByte is unsigned, so nothing below 0
                // can appear.
                if (kind > 1)
                    throw new InvalidDataException("Unknown board item.");
                var box = new Box(
                    reader.ReadSingle(), reader.ReadSingle(),
                    reader.ReadSingle(), reader.ReadSingle());
                int length = reader.ReadInt32();
                // The length is checked against the bytes left before ReadBytes, so a corrupt
                // length fails here and does not allocate a huge array or return a short read.
                if (!Valid(box) || length < 1 || length > MaxImageBytes ||
                    length > stream.Length - stream.Position)
                    throw new InvalidDataException("The board contains a damaged image record.");
                byte[] bytes = reader.ReadBytes(length);
                if (kind == 1)
                {
                    if (length > 64 * 1024)
                        throw new InvalidDataException("The text box is too large.");
                    // throwOnInvalidBytes makes malformed UTF-8 throw instead of being silently
                    // replaced.
                    string text = new System.Text.UTF8Encoding(false, true).GetString(bytes);
                    list.Add(new ImageRecord(Array.Empty<byte>(), box, text));
                }
                else list.Add(new ImageRecord(bytes, box));
            }
            // Every byte must belong to a record.
            if (stream.Position != stream.Length)
                throw new InvalidDataException("The board has unexpected extra data.");
            return new BoardRecord(
                Math.Max(0.02, z), px, py,
                list);
        }

        public static void Write(string path, BoardRecord board)
        {
            // These checks mirror Read's view and count limits.
            if (!double.IsFinite(board.Zoom) ||
                board.Zoom < 0.02 || board.Zoom > 10 ||
                !Position(board.PanX) || !Position(board.PanY) || board.Images.Count > 10000)
                throw new InvalidDataException("The board view cannot be saved.");
            // One text item switches the whole file to "altenor/2", which adds a kind byte to every
            // item.
            bool text = board.Images.Exists(item => item.Text != null);
            // 26 is the fixed part: 10 header bytes, three 4-byte floats for the view and a 4-byte
            // count. Each item adds 20 (four floats and a length) plus its content and one kind
            // byte under "altenor/2". For example, two 1000-byte images give 26 + 2 × 1020 = 2066.
            long estimate = 26;
            foreach (var item in board.Images)
            {
                int content = item.Text == null
                    ? item.Bytes.Length
                    : System.Text.Encoding.UTF8.GetByteCount(item.Text);
                if (!Valid(item.Bounds) || content < 1 ||
                    content > (item.Text == null ? MaxImageBytes : 64 * 1024))
                    throw new InvalidDataException("An image cannot be saved.");
                estimate += 20 + content + (text ? 1 : 0);
            }
            if (estimate > MaxBoardBytes)
                throw new InvalidDataException("This board exceeds the 1 GB file limit.");
            // The temp file sits next to the target, named with a random GUID. CreateNew fails
            // rather than overwrite an existing file.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = new FileStream(
                    temp, FileMode.CreateNew, FileAccess.Write))
                using (var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8))
                {
                    // BinaryWriter writes a length byte of 9 followed by the ASCII text, which is
                    // the 10-byte header Read expects.
                    writer.Write(text ? "altenor/2" : "altenor/1");
                    writer.Write((float)board.Zoom);
                    writer.Write((float)board.PanX);
                    writer.Write((float)board.PanY);
                    writer.Write(board.Images.Count);
                    foreach (var item in board.Images)
                    {
                        // The kind byte is written only when the format is "altenor/2".
                        if (text)
                            writer.Write((byte)(item.Text == null ? 0 : 1));
                        writer.Write((float)item.Bounds.X);
                        writer.Write((float)item.Bounds.Y);
                        writer.Write((float)item.Bounds.Width);
                        writer.Write((float)item.Bounds.Height);
                        byte[] bytes = item.Text == null
                            ? item.Bytes
                            : System.Text.Encoding.UTF8.GetBytes(item.Text);
                        writer.Write(bytes.Length);
                        writer.Write(bytes);
                    }
                    writer.Flush();
                    // Flushing to disk before the swap means the replaced file is fully written.
                    stream.Flush(true);
                }
                // File.Replace with no backup swaps the new file over an existing board. A new
                // path uses Move.
                if (File.Exists(path))
                    File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>
        /// Coordinates must be finite and within ±100 million.
        /// </summary>
        static bool Position(double value) => double.IsFinite(value) && Math.Abs(value) <= 100_000_000;

        /// <summary>
        /// Sizes must be positive, finite and at most 100000, the same upper limit that Resize
        /// clamps to.
        /// </summary>
        static bool Valid(Box box) => Position(box.X) && Position(box.Y) &&
            double.IsFinite(box.Width) && double.IsFinite(box.Height) &&
            box.Width > 0 && box.Height > 0 &&
            box.Width <= 100_000 && box.Height <= 100_000;
    }
}
