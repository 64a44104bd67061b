namespace ParseMyCloud.Services;

/// <summary>Short readable sizes in binary units (1 KB = 1024 bytes).</summary>
public static class SizeFormatter
{
    private static readonly string[] Units = { "B", "KB", "MB", "GB", "TB", "PB", "EB" };

    public static string Format(long bytes)
    {
        double value = bytes;
        int unit = 0;
        // Stops at EB. long.MaxValue is under 8 EB, so no value runs past the table.
        while (value >= 1024 && unit < Units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        // Byte counts stay exact with the culture's group separator: 1023 gives "1,023 B", and
        // 1,572,864 gives "1.5 MB".
        return unit == 0 ? $"{bytes:N0} B" : $"{value:N1} {Units[unit]}";
    }
}
