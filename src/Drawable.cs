/*
 * Easing curves map a progress value, mostly clamped to 0..1, onto an eased value, and a small
 * rectangle record offers an empty sentinel, bounding union and linear blend for animated areas.
 */
namespace DraveNor;

/// <summary>Easing curves used by the playback interpolators.</summary>
internal static class Ease{
public static double Cl(double v)=>v<0?0:v>1?1:v;
public static double OutExpo(double t)=>t>=1?1:1-Math.Pow(2,-10*Math.Max(0,t));
public static double InOutExpo(double t){if(t<=0)return 0;if(t>=1)return 1;return t<.5?Math.Pow(2,20*t-10)/2:(2-Math.Pow(2,-20*t+10))/2;}
public static double OutCubic(double t){var u=1-Cl(t);return 1-u*u*u;}
public static double InCubic(double t){var a=Cl(t);return a*a*a;}
public static double InOutCubic(double t){var a=Cl(t);return a<.5?4*a*a*a:1-Math.Pow(-2*a+2,3)/2;}
/// <summary>
/// Overshoots past 1 before settling: at t=0.8, u=-0.2 gives 1-0.0192+0.056=1.0368.
/// </summary>
public static double OutBack(double t){const double o=1.4;var u=Cl(t)-1;return 1+(o+1)*u*u*u+o*u*u;}
/// <summary>
/// Hermite smoothstep of x between edges a and b; x halfway between them gives t=0.5 and result
/// 0.5.
/// </summary>
public static double Smooth(double a,double b,double x){var t=Cl((x-a)/(b-a));return t*t*(3-2*t);}
}

/// <summary>Plain rectangle; an infinite X marks the empty rectangle.</summary>
internal record struct R(double X,double Y,double W,double H){
 public static readonly R Null=new(double.PositiveInfinity,double.PositiveInfinity,0,0);
 public bool IsNull=>double.IsInfinity(X);
 public double MidX=>X+W/2;public double MidY=>Y+H/2;public double MaxX=>X+W;public double MaxY=>Y+H;
 /// <summary>
 /// Null acts as the identity, so folding from R.Null yields the bounding box of the rest.
 /// </summary>
 public R Union(R o)=>IsNull?o:o.IsNull?this:new(Math.Min(X,o.X),Math.Min(Y,o.Y),Math.Max(MaxX,o.MaxX)-Math.Min(X,o.X),Math.Max(MaxY,o.MaxY)-Math.Min(Y,o.Y));
 public static R Mix(R a,R b,double t)=>new(a.X+(b.X-a.X)*t,a.Y+(b.Y-a.Y)*t,a.W+(b.W-a.W)*t,a.H+(b.H-a.H)*t);
}
