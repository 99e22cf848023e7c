namespace RalvaDor.Services;

public static class Format
{
    /// <summary>A byte count as short text: 512 B, 1.5 KB, 20 MB, 3.2 GB.</summary>
    public static string Bytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB"];
        double value = bytes;
        int i = 0;
        while (Math.Abs(value) >= 1024 && i < units.Length - 1) { value /= 1024; i++; }
        return i == 0 ? $"{bytes} B" : $"{value:0.#} {units[i]}";
    }
}
