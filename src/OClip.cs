/*
 * Holds one overlay clip's timing, placement, fades, corner warp and tracking data, with helpers
 * that derive fade strength, check whether optional data is usable, and copy the clip; OvImage is
 * a bare pixel buffer.
 */
using System;
using System.Collections.Generic;

class OClip
{
	public string File;
	public double Start = 0, Duration = 5;
	public double CenterX = 0.5, CenterY = 0.5, Scale = 0.30;
	public double Opacity = 1.0;
	public double Rot = 0;
	public int Mode = 2;
	public bool Follow;
	public List<OKey> Keys = new List<OKey>();
	public bool HasKeys { get { return Keys != null && Keys.Count > 0; } }
	/// <summary>
	/// Shares the Keys list and the arrays with the original, whereas Copy duplicates them.
	/// </summary>
	public OClip Shallow() { return (OClip)this.MemberwiseClone(); }
	public OKey KeyNear(double t) {
		// Returns the first key within one sixtieth of t, or null.
		if (Keys != null) foreach (var k in Keys) if (Math.Abs(k.Time - t) < (1.0 / 60.0)) return k;
		return null;
	}
	public float[] Ref; public float[] Track;        // tracking: reference quad + transform keyframes
	public double TrkFps = 30;
	// per-clip fades in and out
	public double FadeIn = 0, FadeOut = 0;
	// corner-pin warp
	public float[] Warp = null; // length 8
	public double FadeFactor(double tRel) {
		// Fade lengths are clamped to 0..Duration; where fades overlap, the smaller factor wins.
		// Example: FadeIn 1, tRel 0.25 gives 0.25.
		double f = 1.0, fi = Math.Max(0, Math.Min(FadeIn, Duration)), fo = Math.Max(0, Math.Min(FadeOut, Duration));
		if (fi > 1e-6 && tRel < fi) f = Math.Min(f, Math.Max(0, tRel) / fi);
		if (fo > 1e-6 && tRel > Duration - fo) f = Math.Min(f, Math.Max(0, Duration - tRel) / fo);
		return f;
	}
	public bool HasWarp {
		get {
			if (Warp == null || Warp.Length != 8) return false;
			// A warp whose eight values are all near zero counts as absent.
			foreach (float w in Warp) if (Math.Abs(w) > 0.00001f) return true;
			return false;
		}
	}
	public double End { get { return Start + Duration; } }
	/// <summary>
	/// Ref needs at least four x,y pairs, and Track must hold a whole number of Ref-sized blocks,
	/// such as 24 values for an 8-value Ref.
	/// </summary>
	public bool HasTrack { get { return Ref != null && Ref.Length >= 8 && (Ref.Length % 2 == 0) && Track != null && Track.Length >= Ref.Length && (Track.Length % Ref.Length == 0); } }
	public OClip Copy() {
		var c = (OClip)this.MemberwiseClone();
		if (Ref != null) c.Ref = (float[])Ref.Clone();
		if (Track != null) c.Track = (float[])Track.Clone();
		if (Warp != null) c.Warp = (float[])Warp.Clone();
		c.FadeIn = FadeIn; c.FadeOut = FadeOut;
		c.Keys = new List<OKey>();
		if (Keys != null) foreach (var k in Keys) c.Keys.Add(k.Copy());
		return c;
	}
}
class OvImage { public int Width, Height; public int[] Pixels; }
