using System.Text.Json;

namespace DraveNor;

/// <summary>One drawable object of a page, with its picture, optional mask and placement.</summary>
internal sealed class VLayer{
public byte[] Png=null!;public byte[]? MaskPng;public R Rp;
/// <summary>The click at which this object builds (0 = on load).</summary>
public int B;
/// <summary>Optional build look name, null when absent.</summary>
public string? Bl;
/// <summary>Optional move data carried with the object.</summary>
public JsonElement? Mv;
/// <summary>Optional picture geometry: native size, crop mapping and final frame.</summary>
public JsonElement? Pic;
/// <summary>It never builds and stays up the whole slide.</summary>
public bool Still;
/// <summary>Decoded drawing at page size (present while the page is loaded).</summary>
public Img? Im;
/// <summary>Decoded mask at page size (present while the page is loaded).</summary>
public Img? MaskIm;
/// <summary>Page-pixel placement.</summary>
public R Fr;public double Ox,Oy,S=1;
/// <summary>Video source of the object and its start time.</summary>
public IVideoFeed? Feed;public double Mt0;
/// <summary>
/// Maps source-page coordinates to output pixels using the scale and centring offsets set by Load.
/// </summary>
public R Fit(R r)=>new(Ox+r.X*S,Oy+r.Y*S,r.W*S,r.H*S);
/// <summary>
/// Start (<c>from</c>) and end (<c>to</c>) rectangles of a picture object in page pixels, taken from its crop mapping and
/// final frame. Null when the picture data is missing or incomplete.
/// </summary>
public (R from,R to)? PicRects(){
 // Requires a six-entry crop mapping and a four-entry final frame; entries 0 and 3 are scales and
 // 4 and 5 the origin.
 if(Pic is not {} p||!p.TryGetProperty("m",out var mp)||mp.GetArrayLength()!=6||!p.TryGetProperty("f",out var fp)||fp.GetArrayLength()!=4)return null;
 var m=mp.EnumerateArray().Select(x=>x.GetDouble()).ToArray();
 var f=fp.EnumerateArray().Select(x=>x.GetDouble()).ToArray();
 // A missing native size gives a zero-sized start rectangle.
 double w0=p.TryGetProperty("w0",out var w)?w.GetDouble():0,h0=p.TryGetProperty("h0",out var h)?h.GetDouble():0;
 return (Fit(new R(m[4],m[5],w0*m[0],h0*m[3])),Fit(new R(f[0],f[1],f[2],f[3])));
}
}

/// <summary>A page of the deck: background + build layers + entrance timing + cross-page behaviour.</summary>
internal sealed class VScene{
public readonly byte[] Png;
public List<VLayer> Layers=new();
/// <summary>Per click build timing and area.</summary>
public VBuild[] Builds=null!;
/// <summary>Index pairs of objects continuing across this slide change.</summary>
public List<(int prev,int cur)> Morph=new();
/// <summary>Index pairs of objects kept from the previous slide.</summary>
public List<(int prev,int cur)> Keep=new();
public Img? Base;public R Page;
public int Nf=1,Tin,Tout;public bool Last,MorphIn,MorphOut;public string Kin="",Kout="";

public VScene(byte[] png,JsonElement? j){
 Png=png;
 if(j is {} js&&js.ValueKind==JsonValueKind.Object){
  if(js.TryGetProperty("layers",out var ls))foreach(var l in ls.EnumerateArray()){
   Layers.Add(new VLayer{
    Png=l.TryGetProperty("png",out var pp)&&pp.GetString() is {} s1?Convert.FromBase64String(s1):null!,
    MaskPng=l.TryGetProperty("mask",out var mm)&&mm.GetString() is {} s2?Convert.FromBase64String(s2):null,
    Rp=new R(Pd("x",l),Pd("y",l),Math.Max(1,Pd("w",l)),Math.Max(1,Pd("h",l))),
    B=(int)Math.Max(0,Pd("b",l)),
    Bl=l.TryGetProperty("bl",out var bl)?bl.GetString():null,
    Mv=l.TryGetProperty("mv",out var mvp)&&mvp.ValueKind==JsonValueKind.Object?mvp:null,
    Pic=l.TryGetProperty("pic",out var picp)&&picp.ValueKind==JsonValueKind.Object?picp:null,
    Still=l.TryGetProperty("still",out var st)&&st.ValueKind==JsonValueKind.True
   });
  }
  Morph=Pe("morph",js);Keep=Pe("keep",js);
 }
 // One build slot per click up to the highest click of a non-still object; with none, the array is
 // empty.
 Builds=new VBuild[(Layers.Where(l=>!l.Still).Select(l=>l.B).DefaultIfEmpty(-1).Max())+1];
 // An infinite exit start means no exit until Time assigns one.
 for(int i=0;i<Builds.Length;i++)Builds[i]=new(){Rect=R.Null,D=.8,X0=double.PositiveInfinity,Xd=.45};
}

/// <summary>Decodes the page and every object's pixels, laid out for the given output size; does nothing while already loaded.</summary>
public void Load(int W,int H){
 if(Base!=null)return;
 var pic=Img.FromPng(Png)??throw new InvalidOperationException("a page picture could not be read");
 // Scales to fit while keeping aspect; within 1% it snaps to 1 to avoid resampling a near-native
 // page.
 double s=Math.Min(W/(double)pic.W,H/(double)pic.H);if(Math.Abs(s-1)<.01)s=1;
 // Floor keeps the letterbox offsets on whole pixels.
 double px=Math.Floor((W-pic.W*s)/2),py=Math.Floor((H-pic.H*s)/2);Page=new(px,py,pic.W*s,pic.H*s);
 Base=new Img(W,H);Base.Draw(pic,px,py,pic.W*s,pic.H*s,1);
 foreach(var l in Layers){
  l.S=s;l.Ox=px;l.Oy=py;l.Fr=l.Fit(l.Rp);
  if(l.Png!=null&&Img.FromPng(l.Png) is {} im){l.Im=new((int)Math.Ceiling(l.Fr.W),(int)Math.Ceiling(l.Fr.H));l.Im.Draw(im,0,0,l.Im.W,l.Im.H,1);}
  if(l.MaskPng!=null&&Img.FromPng(l.MaskPng) is {} mk){l.MaskIm=new((int)Math.Ceiling(l.Fr.W),(int)Math.Ceiling(l.Fr.H));l.MaskIm.Draw(mk,0,0,l.MaskIm.W,l.MaskIm.H,1);}
  // Each build's area grows to cover every object revealed at that click.
  if(!l.Still&&l.B<Builds.Length)Builds[l.B].Rect=Builds[l.B].Rect.Union(l.Fr);
 }
}

public void Unload(){
 Base=null;
 // Stops feeds so the next Load starts with fresh video sources.
 foreach(var l in Layers){l.Im=l.MaskIm=null;l.Feed?.Stop();l.Feed=null;}
}

/// <summary>Spreads the builds over the time left on the page after the transitions, shrinking the gap and then the duration
/// when they do not fit; when the page exits with a fired look, the exits are staggered before the outgoing transition.</summary>
public void Time(string kind,bool exit,double fps){
 int n=Builds.Length;if(n==0)return;
 double pageSec=Nf/fps,a=Tin/fps,b=Tout/fps;
 // With an incoming transition builds start early, overlapping it by 60%, or 90% for move kinds;
 // otherwise after 0.2 s.
 double head=Tin>0?-(Film.Moves.Contains(Kin)?.9:.6)*a:.2;
 double exitDur=.45,step=n>1?Math.Min(.07,.6/(n-1)):0;
 // Exits run only when leaving by a non-morph transition that is not on the last page.
 bool fired=exit&&!Last&&!MorphOut;
 // Time for the last exit to finish: its 0.45 s plus the stagger of all earlier ones.
 double leadIn=fired?exitDur+step*(n-1):0;
 // Exits are aimed to end 70% of the way before the outgoing transition's end.
 double exitEnd=pageSec-b*.7;
 // Keeps at least 0.5 s, or a fifth of the page, of rest after the builds.
 double budget=(fired?exitEnd-leadIn:pageSec-b)-Math.Max(.5,pageSec*.2)-head;
 double dur=kind switch{"scale"=>.7,"blur"=>.9,"slide"=>.75,"reveal"=>.9,_=>.8},gap=.13;
 // Shrinks the gap first, to no less than 0.04 s, then the duration, to no less than 0.3 s;
 // budgets may still be exceeded.
 if(n>1&&(n-1)*gap+dur>budget)gap=Math.Max(.04,(budget-dur)/(n-1));
 if((n-1)*gap+dur>budget)dur=Math.Max(.3,budget-(n-1)*gap);
 for(int i=0;i<n;i++){
  Builds[i].T0=head+i*gap;Builds[i].D=dur;
  if(fired){Builds[i].X0=exitEnd-leadIn+i*step;Builds[i].Xd=exitDur;}
 }
}

static double Pd(string k,JsonElement l)=>l.TryGetProperty(k,out var v)&&v.ValueKind==JsonValueKind.Number?v.GetDouble():0;
/// <summary>
/// Pairs not of length two are skipped.
/// </summary>
static List<(int,int)> Pe(string k,JsonElement js)=>js.TryGetProperty(k,out var v)&&v.ValueKind==JsonValueKind.Array?v.EnumerateArray().Where(x=>x.GetArrayLength()==2).Select(x=>(x[0].GetInt32(),x[1].GetInt32())).ToList():new();
}

/// <summary>One click's build: the area it covers, when it starts and how long it takes, and the same for its exit.</summary>
internal sealed class VBuild{public R Rect;public double T0,D,X0,Xd;}
