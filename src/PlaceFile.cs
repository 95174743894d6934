using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace DraveNor;

// Hands the current drawing to PowerPoint as a .pptx: a temporary file for placing, or a new deck
// saved in Documents.
internal static class PlaceFile
{
    static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VALNOVIK", "ALRAVIO", "Place");

    // While a placement is staged, remember the clipboard's formats so Done() can restore them.
    static List<(string, object)>? _clip;

    // Write the single-slide deck to a fresh temporary file. The clipboard contents are remembered
    // first so Done() can put the user's own copy back afterwards.
    public static Dictionary<string, object?> Stage(byte[] data)
    {
        // Only a buffer that opens with the zip signature bytes, as every .pptx does, is accepted;
        // an empty or short array fails here instead of reaching disk.
        if (data.Length < 4 || data[0] != 0x50 || data[1] != 0x4B)
            return Api.Fail("Nothing to place.");
        // Unique per call; older placement files are swept here and in Done().
        string fileName = "kbtup_place_" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + ".pptx";
        string path = Path.Combine(Dir, fileName);
        try
        {
            Directory.CreateDirectory(Dir);
            // The sweep runs before the new file is written, so only the fresh name survives; a
            // file still held open is skipped and retried on a later call.
            foreach (var stale in Directory.EnumerateFiles(Dir, "kbtup_place_*"))
                try { File.Delete(stale); } catch (IOException) { } // a previous placement may still be in use
            File.WriteAllBytes(path, data);                         // fresh name: nothing else reads it yet
        }
        catch (Exception ex) { return Api.Fail("Could not hand the drawing to PowerPoint: " + ex.Message); }
        try
        {
            _clip = new List<(string, object)>();
            var before = Clipboard.GetDataObject();
            if (before != null)
                foreach (string f in before.GetFormats(false))
                    try { if (before.GetData(f, false) is { } o) _clip.Add((f, o)); } catch (Exception) { /* image renderer, etc. */ }
        }
        catch (Exception) { _clip = null; } // couldn't read it: Done() restores nothing
        return Api.Ok(("name", fileName), ("path", Path.Combine(Dir, fileName).Replace('\\', '/')));
    }

    // End a placement: put the remembered clipboard contents back and delete the temporary .pptx files.
    public static void Done()
    {
        // _clip is cleared before restoring, so a second Done() or a failed restore never replays
        // the same contents; an empty list leaves the clipboard as it is.
        if (_clip is { } prev) { _clip = null; try { var d = new DataObject(); foreach (var (f, o) in prev) d.SetData(f, o); if (prev.Count > 0) Clipboard.SetDataObject(d, true); } catch (Exception) { } }
        try { foreach (var stale in Directory.EnumerateFiles(Dir, "kbtup_place_*")) try { File.Delete(stale); } catch (IOException) { } } catch (Exception) { }
    }

    // Save the current drawing as a NEW .pptx in Documents (a number is added when the name is taken),
    // and open it when PowerPoint is associated with it.
    public static Dictionary<string, object?> NewDeck(byte[] data, string name)
    {
        if (data.Length < 4 || data[0] != 0x50 || data[1] != 0x4B) return Api.Fail("Nothing to open in PowerPoint.");
        string docs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ALRAVIO");
        // Each invalid file-name character becomes '-', so "a/b" gives "a-b"; an empty name falls
        // back to the folder name, as does a name of spaces alone.
        string baseName = new string((name.Trim().Length == 0 ? "ALRAVIO" : name).Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '-' : ch).ToArray()).Trim();
        try
        {
            Directory.CreateDirectory(docs);
            string path = Path.Combine(docs, baseName + ".pptx");
            // Numbering starts at 2, so "Plan.pptx" taken gives "Plan 2.pptx", then "Plan 3.pptx".
            for (int i = 2; File.Exists(path); i++) path = Path.Combine(docs, $"{baseName} {i}.pptx");
            File.WriteAllBytes(path, data);
            // A failed start leaves the saved deck in place and still reports success with opened
            // false.
            bool opened = false; try { Process.Start(Compat.ShellOpen(path)); opened = true; } catch (Exception) { }   // no .pptx association: opened stays false
            return Api.Ok(("path", path.Replace('\\', '/')), ("name", Path.GetFileName(path)), ("opened", opened));
        }
        catch (Exception e) { return Api.Fail("Could not make the deck: " + e.Message); }
    }
}
