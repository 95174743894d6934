/*
 * Opens a video file as a media composition and serves decoded frames by time, blocking on each
 * asynchronous call. Open returns null when the file is missing or anything throws, and fixes the
 * frame size once; Frame then keeps the last decoded image and its time key, returning it again
 * for repeated or failed requests.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using AM=Windows.Media;
using GIS=Windows.Graphics.Imaging;
using IO=System.IO;
using SP=Windows.Storage;

namespace DraveNor;

/// <summary>A clip's frames by time, for a layer that plays one.</summary>
internal interface IVideoFeed{double Dur{get;}Img? Frame(double t);void Stop();}

internal sealed class WinFeed:IVideoFeed{
public static IVideoFeed? Open(string path,int width){try{
 if(!IO.File.Exists(path))return null;
 var clip=AM.Editing.MediaClip.CreateFromFileAsync(SP.StorageFile.GetFileFromPathAsync(path).AsTask().GetAwaiter().GetResult()).AsTask().GetAwaiter().GetResult();
 var comp=new AM.Editing.MediaComposition();comp.Clips.Add(clip);
 // Missing encoding properties fall back to 1280x720, and each side is at least 16.
 var p=clip.GetVideoEncodingProperties();int w=(int)Math.Max(16,p?.Width??1280),h=(int)Math.Max(16,p?.Height??720);
 // Caps the longer side at the requested width, but never below 1280 and never upscales; a
 // 3840x2160 clip with width 1920 gives scale 0.5, so 1920x1080.
 double sc=Math.Min(1,(double)Math.Max(width,1280)/Math.Max(w,h));
 return new WinFeed(comp,clip.OriginalDuration.TotalSeconds,Math.Max(2,(int)(w*sc)),Math.Max(2,(int)(h*sc)));
}catch(Exception){return null;}}

readonly AM.Editing.MediaComposition _c;readonly int _w,_h;
public double Dur{get;}
Img? _last;int _key=-1;
WinFeed(AM.Editing.MediaComposition c,double dur,int w,int h){_c=c;Dur=dur;_w=w;_h=h;}
public Img? Frame(double t){
 // Times round to sixtieths of a second, so 1.004 s and 1.01 s both give key 60 and reuse the
 // cached image.
 int key=(int)Math.Round(t*60);if(key==_key&&_last!=null)return _last;
 try{
  // The request is clamped to 0..Dur-0.01 so it never reaches past the clip end.
  using var s=_c.GetThumbnailAsync(TimeSpan.FromSeconds(Math.Max(0,Math.Min(t,Dur-0.01))),_w,_h,AM.Editing.VideoFramePrecision.NearestFrame).AsTask().GetAwaiter().GetResult();
  var dec=GIS.BitmapDecoder.CreateAsync(s).AsTask().GetAwaiter().GetResult();
  using var sb=dec.GetSoftwareBitmapAsync(GIS.BitmapPixelFormat.Bgra8,GIS.BitmapAlphaMode.Premultiplied).AsTask().GetAwaiter().GetResult();
  var buf=new byte[sb.PixelWidth*sb.PixelHeight*4];sb.CopyToBuffer(buf.AsBuffer());
  _last=Img.FromBgra(buf,sb.PixelWidth,sb.PixelHeight);_key=key;return _last;
 }catch(Exception){return _last;}
}
public void Stop(){}}
