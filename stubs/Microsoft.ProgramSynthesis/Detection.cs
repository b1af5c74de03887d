// Stand-in for the program-synthesis library's detection: encoding from byte-order marks and byte
// ranges, file type from magic bytes and the shape of the text.
using System;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Microsoft.ProgramSynthesis.Detection.Encoding
{
    public enum EncodingType
    {
        Unknown,
        ANSI,
        ASCII,
        ISO_8859_1,
        UTF16,
        UTF32,
        UTF32BE,
        UTF8,
    }

    public static class EncodingIdentifier
    {
        public static EncodingType IdentifyEncoding(byte[] contents)
        {
            if (contents == null || contents.Length == 0)
            {
                return EncodingType.Unknown;
            }

            var bytes = contents.AsSpan();
            if (bytes.StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }))
            {
                return EncodingType.UTF8;
            }

            if (bytes.StartsWith(new byte[] { 0xFF, 0xFE, 0, 0 }))
            {
                return EncodingType.UTF32;
            }

            if (bytes.StartsWith(new byte[] { 0, 0, 0xFE, 0xFF }))
            {
                return EncodingType.UTF32BE;
            }

            if (bytes.StartsWith(new byte[] { 0xFF, 0xFE }) || bytes.StartsWith(new byte[] { 0xFE, 0xFF }))
            {
                return EncodingType.UTF16;
            }

            if (contents.All(b => b <= 0x7F))
            {
                return EncodingType.ASCII;
            }

            try
            {
                new UTF8Encoding(false, true).GetString(contents);
                return EncodingType.UTF8;
            }
            catch (DecoderFallbackException)
            {
                // Bytes 0x80-0x9F are printable in Windows-1252 but control codes in ISO-8859-1.
                return contents.Any(b => b >= 0x80 && b <= 0x9F) ? EncodingType.ANSI : EncodingType.ISO_8859_1;
            }
        }
    }
}

namespace Microsoft.ProgramSynthesis.Detection.FileType
{
    public enum FileType
    {
        Unknown,
        PlainText,
        Csv,
        Excel,
        Json,
        LineDelimitedJson,
        Parquet,
        Fwf,
    }

    public static class FileTypeIdentifier
    {
        public static FileType IdentifyFormatFromContents(byte[] contents, string extension, System.Text.Encoding encoding)
        {
            var bytes = contents.AsSpan();
            if (bytes.StartsWith("PAR1"u8))
            {
                return FileType.Parquet;
            }

            // A zip archive (xlsx) or an OLE compound file (xls).
            if (bytes.StartsWith(new byte[] { 0x50, 0x4B, 0x03, 0x04 }) || bytes.StartsWith(new byte[] { 0xD0, 0xCF, 0x11, 0xE0 }))
            {
                return FileType.Excel;
            }

            if (encoding == null)
            {
                return FileType.Unknown;
            }

            var text = encoding.GetString(contents).TrimStart('\uFEFF');
            var lines = TextLayout.Lines(text).Where(l => l.Trim().Length > 0).ToList();
            if (text.TrimStart().StartsWith("{") || text.TrimStart().StartsWith("["))
            {
                // One object on a single line is JSON lines only when the extension says so.
                return lines.All(IsJsonObject) && (lines.Count > 1 || extension == ".jsonl") ? FileType.LineDelimitedJson : FileType.Json;
            }

            var split = TextLayout.FindDelimiter(lines);
            if (split.Delimiter != null && split.Rows * 2 >= lines.Count)
            {
                return FileType.Csv;
            }

            return lines.Count > 1 && TextLayout.ColumnStarts(lines).Count > 1 ? FileType.Fwf : FileType.PlainText;
        }

        private static bool IsJsonObject(string line)
        {
            try
            {
                using (var document = JsonDocument.Parse(line))
                {
                    return document.RootElement.ValueKind == JsonValueKind.Object;
                }
            }
            catch (JsonException)
            {
                return false;
            }
        }
    }
}
