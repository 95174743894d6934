/*
 * Gathers playback metadata for movie and audio files through WinRT storage properties, returning
 * dictionaries built by Api.Ok or Api.Fail, and offers a file picker for choosing them. Info
 * rejects unsupported extensions or missing files up front, seeds zero defaults, then overwrites
 * them from the video properties and thumbnail. Errors while reading a movie are swallowed so the
 * defaults survive, whereas AudioInfo turns any error into a failure result.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Windows.Storage.FileProperties;

namespace DraveNor
{
    /// <summary>
    /// ALRAVIO movies (Place Video).  WinRT's file properties give duration, dimensions and orientation,
    /// and the file's thumbnail becomes the poster frame, sent as base64 JPEG.
    /// </summary>
    internal static class Movies
    {
        /// <summary>Open-file picker filtered to the given extensions.</summary>
        public static string? Pick(IWin32Window owner, string[] exts, string prompt)
        {
            using var d = new OpenFileDialog
            {
                Title = prompt,
                Filter = $"{prompt.Split(':')[0]} ({string.Join(", ", exts)})|{string.Join(";", exts.Select(e => "*." + e))}|All files|*.*",
            };
            return d.ShowDialog(owner) == DialogResult.OK ? d.FileName : null;
        }

        public static readonly string[] Audio = { "m4a", "mp3", "wav", "aiff", "aif", "aac" };
        public static readonly string[] Exts = { "mp4", "mov", "m4v" };
        /// <summary>
        /// Only ".mov" maps to QuickTime; m4v and mp4 both report video/mp4.
        /// </summary>
        public static string Mime(string p) => Path.GetExtension(p).Equals(".mov", StringComparison.OrdinalIgnoreCase) ? "video/quicktime" : "video/mp4";

        /// <summary>Duration, size, orientation-corrected dimensions and poster frame for the inspector.</summary>
        public static async Task<Dictionary<string, object?>> Info(string path)
        {
            var name = Path.GetFileName(path);
            // The extension is lowercased and stripped of its dot before lookup, so "clip.MOV"
            // passes.
            if (!Exts.Contains(Path.GetExtension(path).TrimStart('.').ToLowerInvariant()) || !File.Exists(path))
                return Api.Fail("Place Video: " + name + " is not a movie file ALRAVIO can play (MP4, MOV, M4V).", true);
            // These zero values remain in the result if any WinRT call below throws; backslashes
            // become forward slashes.
            var d = Api.Ok(("done", true), ("path", path.Replace('\\', '/')), ("name", name), ("dur", 0.0),
                ("w", 0.0), ("h", 0.0), ("size", new FileInfo(path).Length));
            try
            {
                var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
                var v = await file.Properties.GetVideoPropertiesAsync();
                d["dur"] = v.Duration.TotalSeconds;
                d["w"] = (double)v.Width;
                d["h"] = (double)v.Height;
                // Rotated clips swap the stored dimensions, so a 1920x1080 stream flagged Rotate90
                // reports w=1080, h=1920.
                if (v.Orientation is VideoOrientation.Rotate90 or VideoOrientation.Rotate270)
                {
                    d["w"] = (double)v.Height;
                    d["h"] = (double)v.Width;
                }
                using var thumb = await file.GetThumbnailAsync(ThumbnailMode.SingleItem, 1920u, ThumbnailOptions.ResizeThumbnail);
                if (thumb != null && thumb.Type == ThumbnailType.Image)
                {
                    using var s = thumb.AsStreamForRead();
                    using var ms = new MemoryStream();
                    await s.CopyToAsync(ms);
                    // The copied bytes are decoded with System.Drawing so the thumbnail can be
                    // re-encoded as JPEG whatever its source format.
                    using var img = System.Drawing.Image.FromStream(new MemoryStream(ms.ToArray()));
                    using var jpg = new MemoryStream();
                    img.Save(jpg, ImageFormat.Jpeg);
                    d["poster"] = Convert.ToBase64String(jpg.ToArray());
                    // Zero width means the properties gave no size, so the thumbnail's dimensions
                    // stand in; they may be scaled by the 1920 request.
                    if ((double)d["w"]! == 0.0)
                    {
                        d["w"] = (double)img.Width;
                        d["h"] = (double)img.Height;
                    }
                }
            }
            catch (Exception) { }
            // Even after an exception, the result stays a success carrying whatever fields were
            // filled.
            return d;
        }

        /// <summary>Audio length.</summary>
        public static async Task<Dictionary<string, object?>> AudioInfo(string path)
        {
            var d = Api.Ok(("done", true), ("path", path.Replace('\\', '/')), ("name", Path.GetFileName(path)), ("dur", 0.0));
            try
            {
                // Any failure here, including a missing or non-audio file, returns a failure
                // instead of the zero-duration defaults.
                var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
                var m = await file.Properties.GetMusicPropertiesAsync();
                d["dur"] = m.Duration.TotalSeconds;
            }
            catch (Exception) { return Api.Fail("Music: " + Path.GetFileName(path) + " is not a track ALRAVIO can play.", true); }
            return d;
        }
    }
}
