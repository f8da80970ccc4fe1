/*
 * Keeps the per-world visit book and persists it in the BepInEx config folder. Load must run once
 * the world is ready, because it reads the world name, game time and generated zones. It either
 * parses the existing file and converts entries to real time, or seeds a new book with every
 * generated zone visited now. Save writes only when the book reports changes, and does nothing
 * before Load has set the path.
 */
using System;
using System.IO;
using BepInEx;
using WorldRenewal.Core;

namespace WorldRenewal
{
    // Учёт посещений. Файл лежит в папке конфигов BepInEx, по одному на мир.
    internal static class Visits
    {
        private static string _path;

        public static void Load()
        {
            var dir = Path.Combine(Paths.ConfigPath, Plugin.Guid);
            Directory.CreateDirectory(dir);
            // Invalid file-name characters are removed by splitting on them and rejoining, so
            // "My:World" becomes "MyWorld". This is the same rule World uses for the busy and
            // slots files.
            var name = string.Concat(ZNet.instance.GetWorldName().Split(Path.GetInvalidFileNameChars()));
            _path = Path.Combine(dir, name + ".visits");

            var now = Elralix.Clock.RealClock.Now;
            if (File.Exists(_path))
            {
                int skipped;
                Book = VisitBook.Parse(File.ReadAllText(_path), out skipped);
                var converted = Book.ToRealTime(ZNet.instance.GetTimeSeconds(), now);
                // When any entries were converted, the file is saved at once so the conversion
                // persists.
                if (converted > 0)
                {
                    Plugin.Log.LogInfo("Обновление мира: посещения переведены на реальное время: " + converted + ".");
                    Save();
                }
                Plugin.Log.LogInfo("Обновление мира: посещений зон в учёте " + Book.Count +
                                   (skipped > 0 ? ", испорченных строк пропущено " + skipped + "." : "."));
            }
            else
            {
                Book = new VisitBook();
                var added = Book.AddUnknown(World.GeneratedZones(), now);
                Plugin.Log.LogInfo("Обновление мира: первый запуск — " + added +
                                   " сгенерированных зон считаются посещёнными сейчас.");
                Save();
            }
        }

        public static void Save()
        {
            if (_path == null || !Book.Changed) return;
            // Writing to a .tmp file first means an interrupted write does not leave a truncated
            // .visits file.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, Book.Serialize());
            if (File.Exists(_path)) File.Delete(_path);
            File.Move(tmp, _path);
            Book.Changed = false;
        }

        /// <summary>
        /// It starts as an empty book, so status can read Count before Load.
        /// </summary>
        public static VisitBook Book { get; private set; } = new VisitBook();
    }
}
