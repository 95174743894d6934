namespace DraveNor;

/// <summary>
/// Look of one object at a moment of its animation: opacity, offset, scale, blur, reveal and hide amounts.
/// </summary>
internal struct Look{
 /// <summary>
 /// Fully shown at natural size; the other fields start at zero.
 /// </summary>
 public static Look One=>new(){A=1,S=1,Reveal=1};
 public double A,Dx,Dy,S,Blur,Reveal,Hide,Mx,My;
}
