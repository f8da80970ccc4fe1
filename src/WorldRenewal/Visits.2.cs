/*
 * Holds the one visit book for the running world and the file it lives in. Load must run before
 * Save does anything, because _path stays null until Load sets it.
 */
using System.IO;
using BepInEx;
using WorldRenewal.Core;

namespace WorldRenewal;

// Учёт посещений. Файл лежит в папке конфигов BepInEx, по одному на мир.
internal static class Visits
{
    private static string? _path;

    public static void Load()
    {
        string dir = Path.Combine(Paths.ConfigPath, Plugin.Guid);
        Directory.CreateDirectory(dir);
        // Characters that are invalid in file names are removed, not replaced, so "My:World"
        // becomes "MyWorld".
        string safeName = string.Concat(ZNet.instance.GetWorldName()
            .Split(Path.GetInvalidFileNameChars()));
        _path = Path.Combine(dir, safeName + ".visits");

        double now = ZNet.instance.GetTimeSeconds();
        if (File.Exists(_path))
        {
            Book = VisitBook.Parse(File.ReadAllText(_path), out int bad);
            Plugin.Log.LogInfo("Обновление мира: посещений зон в учёте " + Book.Count
                + (bad > 0 ? ", испорченных строк пропущено " + bad + "." : "."));
        }
        else
        {
            Book = new VisitBook();
            // With no file yet, every already generated zone starts idle from now, and the book is
            // saved at once.
            int fresh = Book.AddUnknown(World.GeneratedZones(), now);
            Plugin.Log.LogInfo("Обновление мира: первый запуск — " + fresh
                + " сгенерированных зон считаются посещёнными сейчас.");
            Save();
        }
    }

    public static void Save()
    {
        // Returns without touching the disk when the book has not changed since the last write.
        if (_path == null || !Book.Changed)
        {
            return;
        }
        // The text is written to a temporary file first, and only after that write finishes is the
        // old file replaced.
        string tmp = _path + ".tmp";
        File.WriteAllText(tmp, Book.Serialize());
        if (File.Exists(_path))
        {
            File.Delete(_path);
        }
        File.Move(tmp, _path);
        Book.Changed = false;
    }

    public static VisitBook Book { get; private set; } = new();
}
