/*
 * Turns a list of page images into an MP4 file, with an optional music track under them. Save asks
 * for the target path, then runs Make as a background task and reports success, cancellation or
 * failure to the page under the token t. Make starts a worker thread that renders frames through
 * Film.Make into a small bounded queue. A MediaStreamSource takes frames from that queue, and
 * audio chunks from Pcm, as the transcoder asks for them. The worker and the transcoder share one
 * cancellation source and one captured failure, so an error on either side stops the other before
 * Make rethrows it.
 */
using System.Text.Json;
using Windows.Media.Core;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using static DraveNor.Api;

namespace DraveNor;

/// <summary>
/// "Save as video": the pages become an MP4 film. Film renders the frames on a thread of its own,
/// Windows' transcoder encodes them, and a chosen music track is laid under them, faded in and out;
/// an unplayable track comes back named in `musicLost` so the page can say it was left out.
/// </summary>
internal static class VideoSave
{
    /// <summary>The folder saved to last; My Videos at first.</summary>
    static string _lastDir = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);

    /// <summary>Asks for the file, makes the video in the background and reports the outcome to the page.</summary>
    public static void Save(IWin32Window owner, string name,
        List<byte[]> pages, JsonElement opts, string folder, string t)
    {
        using var dlg = new SaveFileDialog
        {
            Title = "Save the pages as a video",
            FileName = name,
            Filter = "MPEG-4 video (*.mp4)|*.mp4",
            DefaultExt = "mp4",
            AddExtension = true,
            OverwritePrompt = true,
            InitialDirectory = Directory.Exists(folder) ? folder : _lastDir,
        };
        // A closed dialog is reported as a finished, cancelled run, so the page stops waiting and
        // nothing is made.
        if (dlg.ShowDialog(owner) != DialogResult.OK)
        { Finish(t, Ok(("done", true), ("cancelled", true))); return; }
        var file = dlg.FileName;
        // A name typed with another extension, such as clip.avi, becomes clip.avi.mp4.
        if (!file.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase))
            file += ".mp4";
        // The remembered folder is used next time only if the page's folder does not exist.
        _lastDir = Path.GetDirectoryName(file) ?? _lastDir;

        // Save returns at once; the outcome reaches the page only through Finish.
        _ = Task.Run(async () =>
        {
            // On cancellation or failure the partly written file is deleted, and in every case the
            // entry for t is removed from Stopped.
            try
            {
                var extra = await Make(t, file, pages, opts);
                Grant(file);
                // The path goes back to the page with '/' separators, the reverse of Native.
                Finish(t, Merge(Ok(("done", true), ("path", file.Replace('\\', '/')),
                    ("name", Path.GetFileName(file))), extra));
            }
            catch (OperationCanceledException)
            { try { File.Delete(file); } catch (Exception) { } Finish(t, Ok(("done", true), ("cancelled", true))); }
            catch (Exception ex)
            { try { File.Delete(file); } catch (Exception) { } Finish(t, Fail("Could not make the video: " + ex.Message, true)); }
            finally { Stopped.TryRemove(t, out _); }
        });
    }

    /// <summary>A music track decoded to 16-bit PCM, cut to the film's length and faded in and out.</summary>
    private sealed class Pcm
    {
        /// <summary>
        /// Rate and Channels come from the WAV's fmt chunk, not from the format that Read
        /// requested.
        /// </summary>
        public int Rate, Channels;
        /// <summary>Sample frames kept - never more than the film is long.</summary>
        private int _frames;
        /// <summary>
        /// Audio is handed over in chunks of this many sample frames; at 44100 Hz that is 0.1 s per
        /// chunk.
        /// </summary>
        private const int Step = 4410;

        /// <summary>The kept samples, interleaved 16-bit little-endian.</summary>
        private byte[] _samples = Array.Empty<byte>();

        /// <summary>Windows' own transcoder turns the track into a temporary WAV, which is then read back.
        /// null = not an audio file, or the codec has no decoder here.</summary>
        public static async Task<Pcm?> Read(string path, double film)
        {
            // The extension must be listed in Movies.Audio, lowercased and without its dot; a null
            // result here is later reported to the page as musicLost.
            if (!File.Exists(path) || !Movies.Audio.Contains(Path.GetExtension(path).TrimStart('.').ToLowerInvariant()))
                return null;
            // A unique name keeps concurrent saves apart, and the finally below deletes the file.
            var wav = Path.Combine(Path.GetTempPath(), "ALRAVIO-music-" + Guid.NewGuid().ToString("N") + ".wav");
            try
            {
                var src = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
                // GetFileFromPathAsync needs an existing file, so an empty one is written first to
                // serve as the transcoder's target.
                await File.WriteAllBytesAsync(wav, Array.Empty<byte>());
                var dst = await Windows.Storage.StorageFile.GetFileFromPathAsync(wav);
                // 44.1 kHz stereo 16-bit PCM
                var prof = MediaEncodingProfile
                    .CreateWav(AudioEncodingQuality.High);
                prof.Audio = AudioEncodingProperties.CreatePcm(44100, 2, 16);
                var pt = await new MediaTranscoder()
                    .PrepareFileTranscodeAsync(src, dst, prof);
                // If the transcoder cannot handle the source, Read returns null rather than
                // throwing.
                if (!pt.CanTranscode) return null;
                await pt.TranscodeAsync();
                // The film's length in seconds caps how many samples Parse keeps.
                return Parse(await File.ReadAllBytesAsync(wav), film);
            }
            catch (Exception) { return null; }
            finally { try { File.Delete(wav); } catch (Exception) { } }
        }

        /// <summary>
        /// Walks the RIFF chunks from offset 12, reading the fmt fields and stopping at the data
        /// chunk. It returns null for a missing data chunk, a sample size other than 16 bits, no
        /// channels, or a rate below 8000 Hz.
        /// </summary>
        private static Pcm? Parse(byte[] w, double film)
        {
            // Only the first letter of "RIFF" and of "WAVE" is checked; 44 bytes is the smallest
            // header.
            if (w.Length < 44 || w[0] != 'R' || w[8] != 'W') return null;
            int p = 12, rate = 0, ch = 0, bits = 0, data = -1, size = 0;
            while (p + 8 <= w.Length)
            {
                var id = System.Text.Encoding.ASCII.GetString(w, p, 4);
                int n = BitConverter.ToInt32(w, p + 4);
                // The field offsets count from the chunk id: 8 bytes of id and size plus a 2-byte
                // format tag put the channel count at +10, the rate at +12 and bits per sample at
                // +22.
                if      (id == "fmt ") { ch = BitConverter.ToInt16(w, p + 10); rate = BitConverter.ToInt32(w, p + 12); bits = BitConverter.ToInt16(w, p + 22); }
                else if (id == "data") { data = p + 8; size = (n <= 0 || data + n > w.Length) ? w.Length - data : n; break; }
                // Chunks are padded to an even length, so a 7-byte chunk advances 8 + 7 + 1 = 16
                // bytes.
                p += 8 + n + (n & 1);
            }
            if (data < 0 || bits != 16 || ch < 1 || rate < 8000) return null;
            // Bytes per sample frame: 2 per channel, so 4 for stereo.
            int fb = ch * 2;
            // For example, a 12.5 s film at 44100 Hz keeps at most 551250 frames, however long the
            // track is; a shorter track is kept whole.
            int frames = Math.Min(size / fb, (int)Math.Ceiling(film * rate));
            if (frames <= 0) return null;
            var d = new byte[frames * fb];
            Array.Copy(w, data, d, 0, d.Length);

            // the fades are timed from the samples actually kept
            double total = (double)frames / rate;
            // The fade-in is 1.5 s but at most a quarter of the kept audio, and the fade-out is
            // 2.5 s but at most a third; 4 s of audio fades in over 1 s and out over about 1.33 s.
            double fadeIn = Math.Min(1.5, total / 4), fadeOut = Math.Min(2.5, total / 3);
            for (int i = 0; i < frames; i++)
            {
                double t = (double)i / rate;
                // The gain is a rising ramp times a falling ramp, so the first frame is silent.
                // Frames in the middle have a gain of 1 and are skipped unchanged.
                double g = Math.Min(1, t / fadeIn) * Math.Min(1, Math.Max(0, (total - t) / fadeOut));
                if (g >= 1) continue;
                for (int c = 0; c < ch; c++)
                {
                    int o = i * fb + c * 2;
                    // The gain never exceeds 1, so the scaled value fits a short; it is written
                    // back little-endian.
                    var v = (short)Math.Round(BitConverter.ToInt16(d, o) * g);
                    d[o] = (byte)v; d[o + 1] = (byte)(v >> 8);
                }
            }
            return new Pcm { Rate = rate, Channels = ch, _samples = d, _frames = frames };
        }

        /// <summary>
        /// Returns chunk k with its start time and duration in 100 ns ticks, or null once past the
        /// kept frames. For k = 3 at 44100 Hz, the chunk starts at frame 13230, which is 3,000,000
        /// ticks (0.3 s).
        /// </summary>
        public (byte[] d, TimeSpan t, TimeSpan dur)? Chunk(int k)
        {
            int at = k * Step;
            if (at >= _frames) return null;
            int n = Math.Min(Step, _frames - at);
            int fb = Channels * 2;
            var buf = new byte[n * fb];
            Array.Copy(_samples, at * fb, buf, 0, buf.Length);
            return (buf, TimeSpan.FromTicks((long)at * 10_000_000 / Rate),
                         TimeSpan.FromTicks((long)n * 10_000_000 / Rate));
        }
    }

    /// <summary>Runs <see cref="Film"/> on a thread of its own; its frames pass through a small
    /// BlockingCollection to a MediaStreamSource that Windows' transcoder encodes into the file.</summary>
    private static async Task<Dictionary<string, object>> Make(string t, string file, List<byte[]> pages, JsonElement opts)
    {
        var (w, h, fps) = Film.Size(opts);
        // Seconds per page; an entry that is not a number counts as 3.
        var durs = opts.TryGetProperty("durs", out var durEl) && durEl.ValueKind == JsonValueKind.Array
            ? durEl.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.Number ? x.GetDouble() : 3.0).ToList()
            : new List<double>();
        // Each page lasts at least 0.2 s and at least one frame, and pages beyond durs get 3 s; at
        // 30 fps a duration of 0.1 s gives 6 frames.
        int FramesOf(int i) => Math.Max(1, (int)Math.Round((i < durs.Count ? Math.Max(0.2, durs[i]) : 3.0) * fps));
        int total = Enumerable.Range(0, pages.Count).Sum(FramesOf);
        // Built from whole frames, so the music is cut to the video's real length.
        double film = (double)total / fps;
        string musicPath = opts.TryGetProperty("music", out var musicEl) && musicEl.ValueKind == JsonValueKind.String
            ? Native(musicEl.GetString() ?? "")
            : "";
        // Music that cannot be read becomes null instead of an error.
        Pcm? music = musicPath.Length > 0 ? await Pcm.Read(musicPath, film) : null;
        using var cts = new CancellationTokenSource();

        // A capacity of 4 bounds memory: the worker blocks in Add while the transcoder falls
        // behind.
        var frames = new System.Collections.Concurrent.BlockingCollection<byte[]>(4);
        // The worker writes failed and lost; they are read only after Join.
        Exception? failed = null;
        var lost = new HashSet<string>();
        var worker = new Thread(() =>
        {
            try
            {
                // The progress callback returns whether a stop was requested for t; only the
                // second item of the result is kept.
                lost = Film.Make(pages, opts,
                    p => WinFeed.Open(Native(p), w),
                    (px, k) => frames.Add(px, cts.Token),
                    (k, n) =>
                    {
                        Api.Step(t, (double)k / Math.Max(1, n), $"Frame {k} of {n}");
                        return Stopped.ContainsKey(t);
                    }).Item2;
            }
            catch (Exception ex)
            {
                failed = ex;
                // Cancelling wakes the transcode and any waiting TryTake, so the encoder does not
                // wait for frames that will never come.
                cts.Cancel();
            }
            finally
            {
                // After CompleteAdding, TryTake returns false once the queue is empty, which ends
                // the video stream.
                frames.CompleteAdding();
            }
        })
        { IsBackground = true, Name = "Save as video" };

        var vp = VideoEncodingProperties.CreateUncompressed(MediaEncodingSubtypes.Bgra8, (uint)w, (uint)h);
        vp.FrameRate.Numerator = (uint)fps;
        vp.FrameRate.Denominator = 1;
        vp.PixelAspectRatio.Numerator = 1;
        vp.PixelAspectRatio.Denominator = 1;
        // Uncompressed rate at 32 bits per pixel: 1920×1080 at 30 fps is about 1.99e9, capped at
        // uint.MaxValue.
        vp.Bitrate = (uint)Math.Min(uint.MaxValue, (long)w * h * 32 * fps);
        // default stride of the BGRA rows
        vp.Properties[new Guid("644b4e48-1e02-4516-b0eb-c01ca9d49ac6")] = (uint)(w * 4);
        var vsd = new VideoStreamDescriptor(vp);
        AudioStreamDescriptor? asd = music == null ? null
            : new AudioStreamDescriptor(AudioEncodingProperties.CreatePcm((uint)music.Rate, (uint)music.Channels, 16));
        var source = asd == null ? new MediaStreamSource(vsd) : new MediaStreamSource(vsd, asd);
        // With no buffer time, the source is asked for samples as they are needed.
        source.BufferTime = TimeSpan.Zero;
        source.Duration = TimeSpan.FromTicks((long)total * 10_000_000 / fps);
        source.Starting += (s, e) => e.Request.SetActualStartPosition(TimeSpan.Zero);
        // Sample timestamps are derived from these counters, which advance once per delivered
        // sample.
        long videoFrame = 0;
        int audioChunk = 0;
        source.SampleRequested += (s, e) =>
        {
            var req = e.Request;
            // video samples wait for the next rendered frame; audio comes straight from the decoded track
            if (req.StreamDescriptor is VideoStreamDescriptor)
            {
                // The deferral lets the request wait on another thread for the worker's next frame
                // without blocking the event.
                var def = req.GetDeferral();
                _ = Task.Run(() =>
                {
                    try
                    {
                        // A timeout of -1 waits without limit. TryTake returns false after
                        // CompleteAdding, and it throws on cancel, which the catch turns into a
                        // null sample.
                        if (frames.TryTake(out var px, -1, cts.Token))
                        {
                            // Each boundary is computed separately, so rounding never drifts: at
                            // 30 fps, frame 2 runs from 666666 to 1000000 ticks.
                            long from = videoFrame * 10_000_000 / fps, to = (videoFrame + 1) * 10_000_000 / fps;
                            var sample = MediaStreamSample.CreateFromBuffer(
                                System.Runtime.InteropServices.WindowsRuntime.WindowsRuntimeBufferExtensions.AsBuffer(px),
                                TimeSpan.FromTicks(from));
                            sample.Duration = TimeSpan.FromTicks(to - from);
                            sample.KeyFrame = true;
                            req.Sample = sample;
                            videoFrame++;
                        }
                        else req.Sample = null;
                    }
                    catch (Exception) { req.Sample = null; }
                    finally { def.Complete(); }
                });
                return;
            }
            // A null sample ends the audio stream.
            if (music is not { } m || m.Chunk(audioChunk++) is not { } c) { req.Sample = null; return; }
            var chunk = MediaStreamSample.CreateFromBuffer(
                System.Runtime.InteropServices.WindowsRuntime.WindowsRuntimeBufferExtensions.AsBuffer(c.d), c.t);
            chunk.Duration = c.dur;
            req.Sample = chunk;
        };

        // The HD1080p preset is a starting point; its size, rate and aspect are replaced below.
        var prof = MediaEncodingProfile.CreateMp4(VideoEncodingQuality.HD1080p);
        prof.Video.Width = (uint)w;
        prof.Video.Height = (uint)h;
        prof.Video.FrameRate.Numerator = (uint)fps;
        prof.Video.FrameRate.Denominator = 1;
        prof.Video.PixelAspectRatio.Numerator = 1;
        prof.Video.PixelAspectRatio.Denominator = 1;
        // 5 bits per pixel, scaled by fps/30 in integer steps, with a floor of 2 Mbit/s; 1280×720
        // at 30 fps gives 4,608,000.
        prof.Video.Bitrate = (uint)Math.Max(2_000_000L, (long)w * h * 5 * Math.Max(1, fps / 30));
        // AAC at 192 kbit/s; the rate and channel count are then replaced with the track's own.
        prof.Audio = music == null ? null : AudioEncodingProperties.CreateAac(44100, 2, 192000);
        if (music != null)
        {
            prof.Audio!.SampleRate = (uint)music.Rate;
            prof.Audio.ChannelCount = (uint)music.Channels;
        }
        try { File.Delete(file); } catch (Exception) { }
        // The worker starts only after the source and profile are complete.
        worker.Start();

        try
        {
            // If the worker has already failed, a transcode error is swallowed here, so the
            // worker's own exception is the one rethrown below.
            try
            {
                using (var fs = new FileStream(file, FileMode.Create, FileAccess.ReadWrite))
                {
                    var pt = await new MediaTranscoder { HardwareAccelerationEnabled = true }
                        .PrepareMediaStreamSourceTranscodeAsync(source, fs.AsRandomAccessStream(), prof);
                    if (!pt.CanTranscode)
                        throw new InvalidOperationException("Windows' video encoder could not start (" + pt.FailureReason.ToString() + ")");
                    // The token stops the transcode when the worker fails.
                    await pt.TranscodeAsync().AsTask(cts.Token);
                }
            }
            catch (Exception) when (failed != null)
            {
            }
        }
        finally
        {
            // Cancelling first unblocks the worker's Add, so Join cannot hang after the transcode
            // ends early.
            cts.Cancel();
            worker.Join();
        }

        // A stop request, or a cancel inside the worker, surfaces as OperationCanceledException,
        // which Save reports as cancelled.
        if (failed is OperationCanceledException || Stopped.ContainsKey(t))
            throw new OperationCanceledException();
        if (failed != null)
            throw failed;
        var result = new Dictionary<string, object>
        {
            ["music"] = music != null,
            ["lost"] = lost.OrderBy(x => x).ToList(),
        };
        // musicLost is set only when a track was named but could not be read.
        if (music == null && musicPath.Length > 0)
            result["musicLost"] = Path.GetFileName(musicPath);
        return result;
    }

    /// <summary>Paths from the page use '/'; the file system wants the platform's own separator.</summary>
    private static string Native(string p) => p.Replace('/', Path.DirectorySeparatorChar);

    /// <summary>
    /// Keys from b overwrite those in a; a itself is changed and returned.
    /// </summary>
    private static Dictionary<string, object> Merge(Dictionary<string, object> a, Dictionary<string, object> b)
    {
        foreach (var kv in b) a[kv.Key] = kv.Value;
        return a;
    }
}
