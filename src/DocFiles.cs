/*
 * Reads files from disk for the page. SheetRead answers at once with a linked spreadsheet's bytes
 * and details. ReadDoc shows a file dialog, reads the chosen file on a worker, and answers later
 * through Api.Finish under the request's tag t. How a document is read depends only on its
 * extension.
 */
using System.Text;

namespace DraveNor;

// ── Design from Text pulls a Word / PowerPoint / PDF / text file ─────────────
// The file is read here and handed back to the page: .docx / .pptx as base64,
// everything else as plain text.
internal static class DocFiles {
    /// <summary>
    /// Compared after the dot is trimmed and the text is lowercased, so "Book.XLSX" matches "xlsx".
    /// </summary>
    private static readonly string[] SheetExts = ["xlsx", "xlsm", "xls", "csv", "tsv"];

    /// <summary>Update Link reads a linked spreadsheet's current bytes as base64,
    /// together with its name, path and last-write time.</summary>
    public static Dictionary<string, object?> SheetRead(string path) {
        var ext = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
        var name = Path.GetFileName(path);
        if (!SheetExts.Contains(ext))
            return Api.Fail("Update Link: " + name + " is not a spreadsheet.", false);
        if (!File.Exists(path))
            return Api.Fail("Update Link: " + name + " is not there any more (moved or deleted) - Relink it in the Links panel.", false);
        try {
            var data = File.ReadAllBytes(path);
            // mtime is in seconds, with milliseconds kept as a fraction: 1500 ms gives 1.5.
            return Api.Ok(
                ("name", name), ("path", path.Replace('\\', '/')),
                ("mtime", new DateTimeOffset(File.GetLastWriteTimeUtc(path)).ToUnixTimeMilliseconds() / 1000.0),
                ("b64", Convert.ToBase64String(data)));
        } catch (Exception) {
            return Api.Fail("Update Link: " + name + " could not be read.", false);
        }
    }

    /// <summary>
    /// Every path through this method ends in exactly one Api.Finish: cancelled, a result, or a
    /// transient failure.
    /// </summary>
    public static void ReadDoc(IWin32Window owner, string t) {
        using var d = new OpenFileDialog {
            Title = "Choose a document - its words go into Design from Text",
            Filter = "Documents|*.docx;*.pptx;*.pdf;*.rtf;*.txt;*.md;*.html;*.htm|All files|*.*"
        };
        if (d.ShowDialog(owner) != DialogResult.OK) { Api.Finish(t, Api.Ok(("done", true), ("cancelled", true))); return; }
        var file = d.FileName;
        var ext = Path.GetExtension(file).TrimStart('.').ToLowerInvariant();
        // .rtf is turned into plain text here, on the dialog's thread.
        string? rtfText = null;
        // The RichTextBox is used before Task.Run, on the dialog's thread. An .rtf that cannot be
        // read gives "", which ends as the "no words" failure.
        if (ext == "rtf") try {
            using var rb = new RichTextBox { Rtf = File.ReadAllText(file) };
            rtfText = rb.Text;
        } catch (Exception) { rtfText = ""; }
        var name = Path.GetFileName(file);
        Task.Run(() => {
            try {
                var data = File.ReadAllBytes(file);
                var ok = Api.Ok(("done", true), ("name", name), ("ext", ext));
                // .docx and .pptx go back whole as base64. Every other type goes back as text.
                if (ext is "docx" or "pptx") ok["b64"] = Convert.ToBase64String(data);
                else if (ext == "pdf") ok["text"] = Pdf.Text(data);
                else if (rtfText != null) ok["text"] = rtfText;
                else if (ext is "html" or "htm")
                    ok["text"] = System.Net.WebUtility.HtmlDecode(
                        System.Text.RegularExpressions.Regex.Replace(
                            System.Text.RegularExpressions.Regex.Replace(Encoding.UTF8.GetString(data),
                                "<(script|style)[^>]*>.*?</\\1>", " ", System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase), "<[^>]+>", " "));
                else ok["text"] = Encoding.UTF8.GetString(data);
                // A text result that is empty or only whitespace becomes a transient failure
                // instead.
                if (!ok.ContainsKey("b64") && (ok["text"]?.ToString() ?? "").Trim().Length == 0)
                    ok = Api.Fail(name + ": no words could be read from it.", true);
                Api.Finish(t, ok);
            } catch (Exception e) {
                Api.Finish(t, Api.Fail(name + " could not be read (" + e.Message + ").", true));
            }
        });
    }
}
