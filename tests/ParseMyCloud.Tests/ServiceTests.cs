using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ParseMyCloud.Models;
using ParseMyCloud.Services;
using Xunit;

namespace ParseMyCloud.Tests;

/// <summary>The rules that the jobs rest on, where the window can't reach them.</summary>
public class ServiceTests
{
    /// <summary>Runs a callback on the first progress report, on the scanning thread.</summary>
    private sealed class OnFirstReport(Action action) : IProgress<ScanProgress>
    {
        /// <summary>
        /// Not synchronized, because Report is only called from the single scanning thread.
        /// </summary>
        private int _reports;

        public void Report(ScanProgress value)
        {
            if (_reports++ == 0) action();
        }
    }

    [Fact]
    public async Task Scanner_CountsAFolderThatCannotBeReadAndGoesOn()
    {
        using var dir = new TempDir();
        dir.File(10, "a", "x.bin");
        var gone = dir.Dir("b");
        dir.File(20, "c.bin");

        // "b" is listed with the root, then vanishes before it is read, as a folder can while a cloud client syncs.
        var result = await Scanner.ScanAsync(dir.Path, new OnFirstReport(() => Directory.Delete(gone)), CancellationToken.None);

        Assert.Equal(1, result.Errors);
        // The unreadable folder gets no row, while the others still count: 10 + 20 = 30.
        Assert.Equal(new[] { Path.GetFileName(dir.Path), "a" }, result.Folders.Select(f => f.Name));
        Assert.Equal(30, result.TotalBytes);
        Assert.Equal(30, result.Folders[0].SizeBytes);
    }

    [Fact]
    public void SizeFormatter_UsesBinaryUnits()
    {
        // The invariant culture fixes ',' as the group separator and '.' as the decimal separator.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

        // 1536 × 1024 bytes is 1.5 MB, 2L << 30 is 2 GB, and 1L << 40 is 1 TB.
        Assert.Equal(new[] { "0 B", "1,023 B", "1.0 KB", "1.5 MB", "2.0 GB", "1.0 TB" },
            new[] { 0, 1023, 1024, 1536L * 1024, 2L << 30, 1L << 40 }.Select(SizeFormatter.Format));
    }
}
