using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ParseMyCloud.Models;

namespace ParseMyCloud.Services;

/// <summary>Writes the Folders and Files grids as RFC 4180 CSV, UTF-8 with a BOM so Excel reads it right.</summary>
public static class CsvExporter
{
    public static void ExportFolders(string path, IEnumerable<FolderEntry> folders) => Export(path, "Folder Name", folders);

    public static void ExportFiles(string path, IEnumerable<FileEntry> files) => Export(path, "File Name", files);

    private static void Export(string path, string nameHeader, IEnumerable<ScanEntry> rows)
    {
        var csv = new StringBuilder();
        // Every record, header included, ends in CRLF as RFC 4180 requires.
        csv.Append(nameHeader).Append(",Size Bytes,Size,Full Path,Pinned\r\n");
        foreach (var r in rows)
        {
            // Size Bytes uses the invariant culture so 7100 is never written "7,100". Size uses
            // the current culture and is quoted when it holds a comma.
            var fields = new[] { r.Name, r.SizeBytes.ToString(CultureInfo.InvariantCulture), r.SizeDisplay, r.FullPath, r.IsPinned ? "Yes" : "No" };
            csv.Append(string.Join(",", fields.Select(Quote))).Append("\r\n");
        }
        // Passing true makes the encoding write the EF BB BF preamble.
        File.WriteAllText(path, csv.ToString(), new UTF8Encoding(true));
    }

    /// <summary>
    /// Only fields holding a comma, quote, CR or LF are quoted, with inner quotes doubled: say "hi"
    /// becomes "say ""hi""".
    /// </summary>
    private static string Quote(string field) =>
        field.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? field : "\"" + field.Replace("\"", "\"\"") + "\"";
}
