// Stand-in for the Windows Runtime pieces the video code calls (files and their properties, clips,
// bitmaps, the transcoder); the media work is handed to Debian's ffmpeg and ffprobe.
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Windows.Foundation;
using Windows.Media.Core;
using Windows.Media.MediaProperties;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    // A started operation: awaited, or taken as a Task whose token also stops the work.
    public sealed class AsyncOp<T>
    {
        readonly CancellationTokenSource stop = new();
        readonly Task<T> task;
        public AsyncOp(Func<CancellationToken, T> work) => task = Task.Run(() => work(stop.Token));
        public Task<T> AsTask() => task;
        public Task<T> AsTask(CancellationToken ct) { ct.Register(stop.Cancel); return task; }
        public TaskAwaiter<T> GetAwaiter() => task.GetAwaiter();
    }

    static class Ff
    {
        // Runs ffmpeg or ffprobe, feeding stdin when asked; stdout's bytes, or an exception with stderr.
        public static byte[] Run(string exe, CancellationToken ct, Action<Stream>? feed, params string[] args)
        {
            var si = new ProcessStartInfo(exe, string.Join(" ", args.Select(a => "'" + a.Replace("'", "'\\''") + "'")))
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = feed != null };
            using var p = Process.Start(si)!;
            using var kill = ct.Register(() => { try { p.Kill(); } catch (Exception) { } });
            var ms = new MemoryStream();
            var copy = p.StandardOutput.BaseStream.CopyToAsync(ms);
            var err = p.StandardError.ReadToEndAsync();
            if (feed != null) { try { feed(p.StandardInput.BaseStream); } finally { try { p.StandardInput.Close(); } catch (IOException) { } } }
            p.WaitForExit();
            copy.Wait();
            ct.ThrowIfCancellationRequested();
            if (p.ExitCode != 0) throw new IOException(exe + ": " + err.Result.Trim());
            return ms.ToArray();
        }

        // ffprobe's format and streams.
        public static JsonElement Probe(string path)
            => JsonDocument.Parse(Run("ffprobe", default, null, "-v", "error", "-print_format", "json", "-show_format", "-show_streams", path)).RootElement;

        public static JsonElement? Stream(JsonElement probe, string kind)
            => probe.TryGetProperty("streams", out var s) ? s.EnumerateArray().Where(x => x.GetProperty("codec_type").GetString() == kind).Cast<JsonElement?>().FirstOrDefault() : null;

        public static double Seconds(JsonElement probe)
            => probe.TryGetProperty("format", out var f) && f.TryGetProperty("duration", out var d) ? double.Parse(d.GetString()!, System.Globalization.CultureInfo.InvariantCulture) : 0;
    }
}

namespace Windows.Storage.Streams
{
    public sealed class IBuffer { internal readonly byte[] Data; internal IBuffer(byte[] d) => Data = d; }

    public interface IRandomAccessStream : IDisposable { Stream Body { get; } }

    public class ImageStream : IRandomAccessStream
    {
        public Stream Body { get; }
        public ImageStream(Stream s) => Body = s;
        public void Dispose() => Body.Dispose();
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        // Shares the array, as the real one does.
        public static IBuffer AsBuffer(this byte[] a) => new(a);
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        public static Stream AsStreamForRead(this IRandomAccessStream s) => s.Body;
        public static IRandomAccessStream AsRandomAccessStream(this Stream s) => new ImageStream(s);
    }
}

namespace Windows.Storage.FileProperties
{
    public enum VideoOrientation { Normal = 0, Rotate90 = 90, Rotate180 = 180, Rotate270 = 270 }
    public enum ThumbnailMode { PicturesView, VideosView, MusicView, DocumentsView, ListView, SingleItem }
    public enum ThumbnailOptions { None = 0, ReturnOnlyIfCached = 1, ResizeThumbnail = 2, UseCurrentScale = 4 }
    public enum ThumbnailType { Image, Icon }

    public sealed class StorageItemThumbnail : ImageStream
    {
        public StorageItemThumbnail(Stream s) : base(s) { }
        /// <summary>
        /// The type is always Image in this stub, whereas Windows can hand back an Icon thumbnail.
        /// </summary>
        public ThumbnailType Type => ThumbnailType.Image;
    }

    public sealed class VideoProperties { public TimeSpan Duration; public uint Width, Height; public VideoOrientation Orientation; }
    public sealed class MusicProperties { public TimeSpan Duration; }

    public sealed class StorageItemContentProperties
    {
        readonly string path;
        internal StorageItemContentProperties(string p) => path = p;

        public AsyncOp<VideoProperties> GetVideoPropertiesAsync() => new(_ =>
        {
            var pr = Ff.Probe(path);
            var v = Ff.Stream(pr, "video") ?? throw new InvalidDataException("No video in " + path);
            // The display matrix turns counter-clockwise; Windows names the clockwise turn.
            double rot = v.TryGetProperty("side_data_list", out var sd) ? sd.EnumerateArray().Select(x => x.TryGetProperty("rotation", out var r) ? r.GetDouble() : 0).Sum() : 0;
            return new VideoProperties
            {
                Duration = TimeSpan.FromSeconds(Ff.Seconds(pr)), Width = v.GetProperty("width").GetUInt32(), Height = v.GetProperty("height").GetUInt32(),
                Orientation = (VideoOrientation)(((int)Math.Round(-rot / 90) % 4 + 4) % 4 * 90),
            };
        });

        public AsyncOp<MusicProperties> GetMusicPropertiesAsync() => new(_ => new MusicProperties { Duration = TimeSpan.FromSeconds(Ff.Seconds(Ff.Probe(path))) });
    }
}

namespace Windows.Storage
{
    using Windows.Storage.FileProperties;

    public sealed class StorageFile
    {
        public string Path { get; }
        public StorageItemContentProperties Properties { get; }
        StorageFile(string p) { Path = p; Properties = new(p); }

        public static AsyncOp<StorageFile> GetFileFromPathAsync(string path)
            => new(_ => File.Exists(path) ? new StorageFile(System.IO.Path.GetFullPath(path)) : throw new FileNotFoundException("No such file", path));

        // A frame from the start, shrunk to fit the size; null when there is no picture to take.
        public AsyncOp<StorageItemThumbnail?> GetThumbnailAsync(ThumbnailMode mode, uint size, ThumbnailOptions options) => new(ct =>
        {
            // The mode and options are not read in this stub, so ReturnOnlyIfCached, for one,
            // still makes a new frame, unlike Windows, which honours them.
            try { return new StorageItemThumbnail(new MemoryStream(Ff.Run("ffmpeg", ct, null, "-v", "error", "-i", Path, "-frames:v", "1", "-vf", $"scale='min(iw,{size})':'min(ih,{size})':force_original_aspect_ratio=decrease", "-f", "image2pipe", "-c:v", "png", "pipe:1"))); }
            catch (IOException) { return null; }
        });
    }
}

namespace Windows.Media.Editing
{
    public enum VideoFramePrecision { NearestFrame, NearestKeyFrame }

    public sealed class MediaClip
    {
        internal string Path = "";
        internal uint W, H;
        public TimeSpan OriginalDuration { get; private set; }

        public static AsyncOp<MediaClip> CreateFromFileAsync(StorageFile f) => new(_ =>
        {
            var pr = Ff.Probe(f.Path);
            var v = Ff.Stream(pr, "video") ?? throw new InvalidDataException("No video in " + f.Path);
            return new MediaClip { Path = f.Path, W = v.GetProperty("width").GetUInt32(), H = v.GetProperty("height").GetUInt32(), OriginalDuration = TimeSpan.FromSeconds(Ff.Seconds(pr)) };
        });

        /// <summary>
        /// The subtype is always H264 here, whatever the file holds, unlike Windows, which reports
        /// the clip's own encoding.
        /// </summary>
        public VideoEncodingProperties GetVideoEncodingProperties() => VideoEncodingProperties.CreateUncompressed("H264", W, H);
    }

    public sealed class MediaComposition
    {
        public List<MediaClip> Clips { get; } = new();

        // The clips play one after another; the frame at that time, scaled to w x h, as a PNG.
        public AsyncOp<ImageStream> GetThumbnailAsync(TimeSpan at, int w, int h, VideoFramePrecision precision) => new(ct =>
        {
            // The precision argument is not read in this stub; Windows can snap the frame to the
            // nearest key frame when asked.
            double t = at.TotalSeconds;
            var c = Clips.First();
            foreach (var x in Clips) { c = x; if (t < x.OriginalDuration.TotalSeconds) break; t -= x.OriginalDuration.TotalSeconds; }
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            return new ImageStream(new MemoryStream(Ff.Run("ffmpeg", ct, null, "-v", "error", "-ss", t.ToString(inv), "-i", c.Path, "-frames:v", "1", "-s", $"{w}x{h}", "-f", "image2pipe", "-c:v", "png", "pipe:1")));
        });
    }
}

namespace Windows.Graphics.Imaging
{
    public enum BitmapPixelFormat { Bgra8 = 87 }
    public enum BitmapAlphaMode { Premultiplied, Straight, Ignore }

    public sealed class SoftwareBitmap : IDisposable
    {
        internal byte[] Px = Array.Empty<byte>();
        public int PixelWidth { get; internal set; }
        public int PixelHeight { get; internal set; }
        public void CopyToBuffer(IBuffer b) => Array.Copy(Px, b.Data, Math.Min(Px.Length, b.Data.Length));
        /// <summary>
        /// Dispose does nothing in this stub, whereas Windows frees the bitmap; the pixels stay
        /// readable here after it.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class BitmapDecoder
    {
        byte[] bytes = Array.Empty<byte>();

        public static AsyncOp<BitmapDecoder> CreateAsync(IRandomAccessStream s) => new(_ =>
        {
            var ms = new MemoryStream();
            s.Body.CopyTo(ms);
            return new BitmapDecoder { bytes = ms.ToArray() };
        });

        public AsyncOp<SoftwareBitmap> GetSoftwareBitmapAsync(BitmapPixelFormat f, BitmapAlphaMode a) => new(_ =>
        {
            using var bm = new Bitmap(new MemoryStream(bytes));
            var bd = bm.LockBits(new Rectangle(0, 0, bm.Width, bm.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            var px = new byte[bm.Width * bm.Height * 4];
            for (int y = 0; y < bm.Height; y++) System.Runtime.InteropServices.Marshal.Copy(bd.Scan0 + y * bd.Stride, px, y * bm.Width * 4, bm.Width * 4);
            bm.UnlockBits(bd);
            if (a == BitmapAlphaMode.Premultiplied)
                for (int i = 0; i < px.Length; i += 4) for (int c = 0; c < 3; c++) px[i + c] = (byte)((px[i + c] * px[i + 3] + 127) / 255);
            return new SoftwareBitmap { Px = px, PixelWidth = bm.Width, PixelHeight = bm.Height };
        });
    }
}

namespace Windows.Media.MediaProperties
{
    public enum VideoEncodingQuality { Auto, HD1080p, HD720p, Wvga, Ntsc, Pal, Vga, Qvga, Uhd2160p, Uhd4320p }
    public enum AudioEncodingQuality { Auto, High, Medium, Low }

    public static class MediaEncodingSubtypes { public static string Bgra8 => "BGRA8"; }

    public sealed class MediaRatio { public uint Numerator { get; set; } = 30; public uint Denominator { get; set; } = 1; }

    public sealed class VideoEncodingProperties
    {
        public string Subtype { get; set; } = "";
        public uint Width { get; set; }
        public uint Height { get; set; }
        public uint Bitrate { get; set; }
        public MediaRatio FrameRate { get; } = new();
        public MediaRatio PixelAspectRatio { get; } = new() { Numerator = 1 };
        public Dictionary<Guid, object> Properties { get; } = new();
        public static VideoEncodingProperties CreateUncompressed(string subtype, uint w, uint h) => new() { Subtype = subtype, Width = w, Height = h };
    }

    public sealed class AudioEncodingProperties
    {
        public string Subtype { get; set; } = "";
        public uint SampleRate { get; set; }
        public uint ChannelCount { get; set; }
        public uint BitsPerSample { get; set; }
        public uint Bitrate { get; set; }
        public static AudioEncodingProperties CreatePcm(uint rate, uint ch, uint bits) => new() { Subtype = "PCM", SampleRate = rate, ChannelCount = ch, BitsPerSample = bits };
        public static AudioEncodingProperties CreateAac(uint rate, uint ch, uint bitrate) => new() { Subtype = "AAC", SampleRate = rate, ChannelCount = ch, Bitrate = bitrate };
    }

    public sealed class MediaEncodingProfile
    {
        public VideoEncodingProperties? Video { get; set; }
        public AudioEncodingProperties? Audio { get; set; }
        internal string Container = "mp4";

        /// <summary>
        /// The quality is not read here: every profile is 1920x1080 H.264 at 15 Mbit/s with 48 kHz
        /// stereo AAC, whereas Windows sizes the profile by the quality asked.
        /// </summary>
        public static MediaEncodingProfile CreateMp4(VideoEncodingQuality q) => new()
        { Video = new() { Subtype = "H264", Width = 1920, Height = 1080, Bitrate = 15_000_000 }, Audio = AudioEncodingProperties.CreateAac(48000, 2, 192000) };

        /// <summary>
        /// The quality is not read: the format is always 44.1 kHz stereo 16-bit PCM, where Windows
        /// picks it from the quality.
        /// </summary>
        public static MediaEncodingProfile CreateWav(AudioEncodingQuality q) => new() { Audio = AudioEncodingProperties.CreatePcm(44100, 2, 16), Container = "wav" };
    }
}

namespace Windows.Media.Core
{
    public sealed class VideoStreamDescriptor { public VideoEncodingProperties EncodingProperties { get; } public VideoStreamDescriptor(VideoEncodingProperties p) => EncodingProperties = p; }
    public sealed class AudioStreamDescriptor { public AudioEncodingProperties EncodingProperties { get; } public AudioStreamDescriptor(AudioEncodingProperties p) => EncodingProperties = p; }

    public sealed class MediaStreamSample
    {
        internal IBuffer Buffer = null!;
        public TimeSpan Timestamp { get; private set; }
        public TimeSpan Duration { get; set; }
        public bool KeyFrame { get; set; }
        public static MediaStreamSample CreateFromBuffer(IBuffer b, TimeSpan at) => new() { Buffer = b, Timestamp = at };
    }

    public sealed class Deferral { internal readonly ManualResetEventSlim Done = new(); public void Complete() => Done.Set(); }

    public sealed class MediaStreamSourceSampleRequest
    {
        internal Deferral? Later;
        public object StreamDescriptor { get; internal set; } = null!;
        public MediaStreamSample? Sample { get; set; }
        public Deferral GetDeferral() => Later = new Deferral();
    }

    public sealed class MediaStreamSourceStartingRequest { internal TimeSpan At; public void SetActualStartPosition(TimeSpan t) => At = t; }
    public sealed class MediaStreamSourceStartingEventArgs { public MediaStreamSourceStartingRequest Request { get; } = new(); }
    public sealed class MediaStreamSourceSampleRequestedEventArgs { public MediaStreamSourceSampleRequest Request { get; internal set; } = null!; }

    public sealed class MediaStreamSource
    {
        internal readonly VideoStreamDescriptor Video;
        internal readonly AudioStreamDescriptor? Audio;
        public TimeSpan BufferTime { get; set; }
        public TimeSpan Duration { get; set; }
        public event Action<MediaStreamSource, MediaStreamSourceStartingEventArgs>? Starting;
        public event Action<MediaStreamSource, MediaStreamSourceSampleRequestedEventArgs>? SampleRequested;

        public MediaStreamSource(VideoStreamDescriptor v, AudioStreamDescriptor? a = null) { Video = v; Audio = a; }

        /// <summary>
        /// The start position a handler sets through SetActualStartPosition is never read in this
        /// stub, so the stream always begins at its first sample.
        /// </summary>
        internal void Start() => Starting?.Invoke(this, new());

        // Asks the app for the stream's next sample and waits out a deferral; null ends the stream.
        internal MediaStreamSample? Pull(object stream)
        {
            var e = new MediaStreamSourceSampleRequestedEventArgs { Request = new() { StreamDescriptor = stream } };
            SampleRequested?.Invoke(this, e);
            e.Request.Later?.Done.Wait();
            return e.Request.Sample;
        }
    }
}

namespace Windows.Media.Transcoding
{
    public enum TranscodeFailureReason { None, Unknown, InvalidProfile, CodecNotFound }

    public sealed class PrepareTranscodeResult
    {
        internal Action<CancellationToken> Work = _ => { };
        public bool CanTranscode { get; internal set; }
        public TranscodeFailureReason FailureReason { get; internal set; }
        public AsyncOp<bool> TranscodeAsync() => new(ct => { Work(ct); return true; });
    }

    public sealed class MediaTranscoder
    {
        /// <summary>
        /// Setting this changes nothing in this stub, unlike Windows, where it allows hardware
        /// encoders.
        /// </summary>
        public bool HardwareAccelerationEnabled { get; set; }

        // A file to the profile's audio (a 16-bit WAV for the music), when ffprobe finds audio to read.
        public AsyncOp<PrepareTranscodeResult> PrepareFileTranscodeAsync(StorageFile src, StorageFile dst, MediaEncodingProfile p) => new(_ =>
        {
            bool audio;
            try { audio = Ff.Stream(Ff.Probe(src.Path), "audio") != null; } catch (IOException) { audio = false; }
            var a = p.Audio!;
            // Only the profile's sample rate, channel count and container are used; the audio is
            // always written as 16-bit PCM, where Windows encodes to the profile's subtype.
            return new PrepareTranscodeResult
            {
                CanTranscode = audio, FailureReason = audio ? TranscodeFailureReason.None : TranscodeFailureReason.CodecNotFound,
                Work = ct => Ff.Run("ffmpeg", ct, null, "-v", "error", "-y", "-i", src.Path, "-vn", "-ar", a.SampleRate.ToString(), "-ac", a.ChannelCount.ToString(), "-c:a", "pcm_s16le", "-f", p.Container, dst.Path),
            };
        });

        // The source's BGRA frames through ffmpeg's stdin and its PCM from a side file, to H.264 + AAC in an MP4.
        public AsyncOp<PrepareTranscodeResult> PrepareMediaStreamSourceTranscodeAsync(MediaStreamSource s, IRandomAccessStream dst, MediaEncodingProfile p) => new(_ =>
            new PrepareTranscodeResult { CanTranscode = p.Video != null, FailureReason = p.Video != null ? TranscodeFailureReason.None : TranscodeFailureReason.InvalidProfile, Work = ct =>
            {
                var vi = s.Video.EncodingProperties; var vo = p.Video!;
                string pcm = Path.GetTempFileName(), mp4 = pcm + ".mp4";
                try
                {
                    s.Start();
                    var args = new List<string> { "-v", "error", "-y", "-f", "rawvideo", "-pix_fmt", "bgra", "-s", $"{vi.Width}x{vi.Height}", "-r", $"{vi.FrameRate.Numerator}/{vi.FrameRate.Denominator}", "-i", "pipe:0" };
                    if (s.Audio != null && p.Audio != null)
                    {
                        // Every audio sample is pulled before the first video frame is asked for,
                        // so a handler that waits on the other stream would block here.
                        using (var f = File.Create(pcm)) while (s.Pull(s.Audio) is { } a) f.Write(a.Buffer.Data, 0, a.Buffer.Data.Length);
                        var ai = s.Audio.EncodingProperties;
                        args.AddRange(new[] { "-f", "s16le", "-ar", ai.SampleRate.ToString(), "-ac", ai.ChannelCount.ToString(), "-i", pcm, "-c:a", "aac", "-b:a", p.Audio.Bitrate.ToString(), "-ar", p.Audio.SampleRate.ToString(), "-ac", p.Audio.ChannelCount.ToString() });
                    }
                    args.AddRange(new[] { "-c:v", "libx264", "-pix_fmt", "yuv420p", "-s", $"{vo.Width}x{vo.Height}", "-r", $"{vo.FrameRate.Numerator}/{vo.FrameRate.Denominator}", "-b:v", vo.Bitrate.ToString(), "-movflags", "+faststart", "-f", "mp4", mp4 });
                    // Sample timestamps, durations and key-frame flags are not read in this stub:
                    // frames reach ffmpeg in the order they come, at the input's fixed frame rate.
                    Ff.Run("ffmpeg", ct, o => { while (s.Pull(s.Video) is { } v) o.Write(v.Buffer.Data, 0, v.Buffer.Data.Length); }, args.ToArray());
                    using var r = File.OpenRead(mp4);
                    r.CopyTo(dst.Body);
                }
                finally { File.Delete(pcm); File.Delete(mp4); }
            } });
    }
}
