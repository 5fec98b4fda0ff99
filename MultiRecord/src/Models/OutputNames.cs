/*
 * Builds a .mp4 path in a folder that is not yet taken, from a pattern that must contain {fecha},
 * {hora}, {nombre} and {numero}. It cleans up the name and appends _1, _2 and so on while the file
 * or its .partial.mp4 twin exists.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace MultiRecord.Models;

public static class OutputNames
{
    public static string Create(string folder, string pattern, string name, int number, DateTime date)
    {
        if (!pattern.Contains("{fecha}") || !pattern.Contains("{hora}") || !pattern.Contains("{nombre}") || !pattern.Contains("{numero}"))
        throw new ArgumentException("El nombre debe incluir {fecha}, {hora}, {nombre} y {numero}.");
        char[] invalid = Path.GetInvalidFileNameChars();
        // Example: "My: Game" becomes "My__Game" once the invalid ':' and the space are replaced.
        name = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        name = Regex.Replace(name, @"\s+", "_").Trim('.', ' ');
        if (name.Length > 70) name = name[..70];
        // {numero} is padded to two digits, so 3 becomes "03".
        string baseName = pattern.Replace("{fecha}", date.ToString("yyyy-MM-dd"))
        .Replace("{hora}", date.ToString("HH-mm-ss"))
        .Replace("{nombre}", name)
        .Replace("{numero}", number.ToString("00"));
        if (baseName.IndexOfAny(invalid) >= 0 || baseName.Length > 180)
        throw new ArgumentException("El formato del nombre contiene caracteres no válidos o es demasiado largo.");
        string path = Path.Combine(folder, baseName + ".mp4");
        // The partial name is checked too, because FfmpegEncoder writes there before renaming.
        for (int i = 1; File.Exists(path) || File.Exists(path + ".partial.mp4"); i++) path = Path.Combine(folder, $"{baseName}_{i}.mp4");
        return path;
    }
}
