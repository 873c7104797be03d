/*
 * Saves and loads the editor's state as line-based key=value text, and routes every change through
 * snapshot-based undo and redo. SerializeProject writes a header and then one line per clip, with
 * each clip's detail lines (ClipSp, ClipFx, OKey, OTrack) right after it; Parse attaches those
 * detail lines to the most recently read clip, so line order carries the structure. Edit snapshots
 * the state via Snap, runs the change, lets Commit push the old snapshot if anything differs, then
 * AfterEdit clamps selections and redraws. Video-list operations keep zoomLevels aligned index by
 * index with Clips, and the import paths send audio files to audio lanes and other media to video
 * clips.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Linq;
using System.IO;
using System.Text;
using System.Globalization;
using System.Runtime.InteropServices;

// Nice Video Maker - Easy Video Editor for photos, audios and videos

partial class NiceVideoMaker : Form {
 // ==================== PROJECTS (.evp) ====================
 public string Snap() { return Serialize(); }
 /// <summary>
 /// A null value encodes as the empty string, which Parse turns back into "no music" for the Audio
 /// key.
 /// </summary>
 static string Base64Encode(string v) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(v ?? "")); }
 /// <summary>
 /// Malformed Base64 yields "" instead of throwing, so one damaged path loads as empty rather than
 /// aborting the whole project.
 /// </summary>
 static string Base64Decode(string v) { try { return Encoding.UTF8.GetString(Convert.FromBase64String(v)); } catch { return ""; } }
 /// <summary>
 /// Order matters: each Clip line must come before its ClipSp and ClipFx lines, and each OClip line
 /// before its OKey and OTrack lines, because Parse applies those to the last clip it created.
 /// </summary>
 static string SerializeProject(List<Clip> Clips, List<AClip> AClips, List<OClip> OClips, string Music, double MusicVol) {
  StringBuilder b = new StringBuilder();
  b.AppendLine("EasyVideoEditor Project 1");
  // Holds the first video clip's file, or an empty value when there are no clips.
  b.AppendLine("Video=" + Base64Encode(Clips.Count > 0 ? Clips[0].File : ""));
  b.AppendLine("In=0");
  b.AppendLine("Out=0");
  b.AppendLine("Audio=" + Base64Encode(Music));
  // Stored as a percentage and divided by 100 on load, so a volume of 0.8 is written as 80.
  b.AppendLine("AudioVolume=" + FfmpegRunner.FormatNumber(MusicVol * 100));
  foreach(Clip c in Clips) {
   // Exactly four pipe-separated fields; Parse skips any Clip line with a different count, so
   // adding a field here would drop the clip on load.
   b.AppendLine("Clip=" + Base64Encode(c.File) + "|" + FfmpegRunner.FormatNumber(c.From) + "|" + FfmpegRunner.FormatNumber(c.To) + "|" + FfmpegRunner.FormatNumber(c.Volume));
   if(c.SpeedSrc != null) b.AppendLine("ClipSp=" + Base64Encode(c.SpeedSrc) + "|" + FfmpegRunner.FormatNumber(c.SpeedFrom) + "|" + FfmpegRunner.FormatNumber(c.Speed));
   // Field positions are fixed: 0–5 audio range and fades, 6 the envelope as time:gain pairs
   // joined by ';', 7 the NoAudio flag, 8 TransIn, 9–11 zoom and position. Parse checks the field
   // count before each group, so shorter lines load with the missing trailing values unset.
   b.AppendLine("ClipFx=" + FfmpegRunner.FormatNumber(c.AFrom) + "|" + FfmpegRunner.FormatNumber(c.AudioTo) + "|" + FfmpegRunner.FormatNumber(c.VFadeIn) + "|" + FfmpegRunner.FormatNumber(c.VFadeOut) + "|" + FfmpegRunner.FormatNumber(c.AFadeIn) + "|" + FfmpegRunner.FormatNumber(c.AFadeOut) + "|" + string.Join(";", c.Envelope.Select(q => FfmpegRunner.FormatNumber(q.Time) + ":" + FfmpegRunner.FormatNumber(q.Gain)).ToArray()) + "|" + (c.NoAudio?"1":"0") + "|" + FfmpegRunner.FormatNumber(c.TransIn) + "|" + FfmpegRunner.FormatNumber(c.Zoom) + "|" + FfmpegRunner.FormatNumber(c.PosX) + "|" + FfmpegRunner.FormatNumber(c.PosY));
  }
  foreach(AClip a in AClips) {
   // Nine fields; the envelope uses the same time:gain;time:gain form as ClipFx, and the lane is
   // written as a plain integer.
   b.AppendLine("AClip=" + Base64Encode(a.File) + "|" + FfmpegRunner.FormatNumber(a.From) + "|" + FfmpegRunner.FormatNumber(a.To) + "|" + FfmpegRunner.FormatNumber(a.Start) + "|" + FfmpegRunner.FormatNumber(a.Volume) + "|" + FfmpegRunner.FormatNumber(a.FadeIn) + "|" + FfmpegRunner.FormatNumber(a.FadeOut) + "|" + string.Join(";", a.Envelope.Select(q => FfmpegRunner.FormatNumber(q.Time) + ":" + FfmpegRunner.FormatNumber(q.Gain)).ToArray()) + "|" + a.Lane);
  }
  foreach(OClip o in OClips) {
   // The warp field is left empty when HasWarp is false, and Parse turns an empty field into a
   // null Warp.
   b.AppendLine("OClip=" + Base64Encode(o.File) + "|" + FfmpegRunner.FormatNumber(o.Start) + "|" + FfmpegRunner.FormatNumber(o.Duration) + "|" + FfmpegRunner.FormatNumber(o.CenterX) + "|" + FfmpegRunner.FormatNumber(o.CenterY) + "|" + FfmpegRunner.FormatNumber(o.Scale) + "|" + FfmpegRunner.FormatNumber(o.Rot) + "|" + FfmpegRunner.FormatNumber(o.Opacity) + "|" + o.Mode + "|" + (o.Follow?"1":"0") + "|" + (o.HasWarp ? string.Join(",", o.Warp.Select(v => v.ToString("0.#####", CultureInfo.InvariantCulture)).ToArray()) : "") + "|" + FfmpegRunner.FormatNumber(o.FadeIn) + "|" + FfmpegRunner.FormatNumber(o.FadeOut));
   // Keyframes are written in time order, whatever order o.Keys holds them in.
   foreach(OKey k in o.Keys.OrderBy(q => q.Time))
    b.AppendLine("OKey=" + FfmpegRunner.FormatNumber(k.Time) + "|" + (k.HasQ ? string.Join(",", k.Corners.Select(v => v.ToString("0.#####", CultureInfo.InvariantCulture)).ToArray()) : "") + "|" + FfmpegRunner.FormatNumber(k.Opacity) + "|" + (k.Img != null ? Base64Encode(k.Img) : ""));
   // Written only when HasTrack is true; the two comma lists are separated by '|', and Parse
   // requires exactly those two fields.
   if(o.HasTrack) b.AppendLine("OTrack=" + string.Join(",", o.Ref.Select(v => v.ToString("0.#####", CultureInfo.InvariantCulture)).ToArray()) + "|" + string.Join(",", o.Track.Select(v => v.ToString("0.#####", CultureInfo.InvariantCulture)).ToArray()));
  }
  return b.ToString();
 }
 /// <summary>
 /// Unknown keys are ignored, and detail lines that appear before any parent clip are dropped by
 /// the Count &gt; 0 guards.
 /// </summary>
 static ProjectData Parse(string text) {
  // Removing '\r' makes CRLF and LF files split into the same lines.
  string[] lines = text.Replace("\r", "").Split('\n');
  // Only the header prefix is checked; the version number after it is not read.
  if(lines.Length == 0 || !lines[0].StartsWith("EasyVideoEditor Project")) throw new Exception("Questo file non è un progetto Nice Video Maker valido.");
  ProjectData pd = new ProjectData();
  foreach(string line in lines) {
   int eq = line.IndexOf('=');
   // Skips lines with no '=' or an empty key, including the header line itself and blank lines.
   if(eq < 1) continue;
   // Splitting at the first '=' keeps Base64 padding such as "QQ==" intact in the value.
   string k = line.Substring(0, eq), v = line.Substring(eq + 1);
   if(k == "Audio") { string mu = Base64Decode(v); pd.Music = mu.Length > 0 ? mu : null; }
   else if(k == "AudioVolume") pd.MusicVol = Theme.Clamp(FfmpegRunner.ParseNumber(v) / 100, 0, 2);
   else if(k == "ClipSp" && pd.Clips.Count > 0) { string[] f = v.Split('|'); Clip cs = pd.Clips[pd.Clips.Count - 1]; if(f.Length >= 3) { cs.SpeedSrc = Base64Decode(f[0]); cs.SpeedFrom = FfmpegRunner.ParseNumber(f[1]); cs.Speed = Math.Max(0.05, FfmpegRunner.ParseNumber(f[2])); if(cs.SpeedSrc.Length == 0) { cs.SpeedSrc = null; cs.Speed = 1; } } }
   else if(k == "ClipFx" && pd.Clips.Count > 0) {
    string[] f = v.Split('|'); Clip cl = pd.Clips[pd.Clips.Count - 1];
    // The six audio-range and fade values are applied only when at least six fields are present.
    if(f.Length >= 6) { cl.AFrom = FfmpegRunner.ParseNumber(f[0]); cl.AudioTo = FfmpegRunner.ParseNumber(f[1]); cl.VFadeIn = FfmpegRunner.ParseNumber(f[2]); cl.VFadeOut = FfmpegRunner.ParseNumber(f[3]); cl.AFadeIn = FfmpegRunner.ParseNumber(f[4]); cl.AFadeOut = FfmpegRunner.ParseNumber(f[5]); }
    if(f.Length >= 8) cl.NoAudio = f[7] == "1";
    if(f.Length >= 9) cl.TransIn = FfmpegRunner.ParseNumber(f[8]);
    // Zoom is floored at 1 and both positions are clamped to the 0..1 range.
    if(f.Length >= 12) { cl.Zoom = Math.Max(1, FfmpegRunner.ParseNumber(f[9])); cl.PosX = Theme.Clamp(FfmpegRunner.ParseNumber(f[10]), 0, 1); cl.PosY = Theme.Clamp(FfmpegRunner.ParseNumber(f[11]), 0, 1); }
    // Envelope pairs that do not split into exactly two parts are skipped rather than failing the
    // load.
    if(f.Length >= 7 && f[6].Length > 0)
     foreach(string pt in f[6].Split(';')) { string[] ab = pt.Split(':'); if(ab.Length == 2) cl.Envelope.Add(new EnvelopePoint(){ Time = FfmpegRunner.ParseNumber(ab[0]), Gain = FfmpegRunner.ParseNumber(ab[1]) }); }
   }
   else if(k == "AClip") {
    string[] f = v.Split('|');
    // A line with fewer than seven fields adds no audio clip at all.
    if(f.Length >= 7) {
     AClip a = new AClip(){ File = Base64Decode(f[0]), From = FfmpegRunner.ParseNumber(f[1]), To = FfmpegRunner.ParseNumber(f[2]), Start = FfmpegRunner.ParseNumber(f[3]), Volume = FfmpegRunner.ParseNumber(f[4]), FadeIn = FfmpegRunner.ParseNumber(f[5]), FadeOut = FfmpegRunner.ParseNumber(f[6]) };
     if(f.Length >= 8 && f[7].Length > 0)
      foreach(string pt in f[7].Split(';')) { string[] ab = pt.Split(':'); if(ab.Length == 2) a.Envelope.Add(new EnvelopePoint(){ Time = FfmpegRunner.ParseNumber(ab[0]), Gain = FfmpegRunner.ParseNumber(ab[1]) }); }
     // Only the value "3" is restored; any other lane value leaves whatever Lane a new AClip
     // starts with.
     if(f.Length >= 9 && f[8] == "3") a.Lane = 3;
     pd.AClips.Add(a);
    }
   }
   else if(k == "OClip") {
    string[] f = v.Split('|');
    // Ten fields are required; warp, fade-in and fade-out are optional trailing fields that
    // default to null, 0 and 0.
    if(f.Length >= 10)
     pd.OClips.Add(new OClip() { File = Base64Decode(f[0]), Start = FfmpegRunner.ParseNumber(f[1]), Duration = Math.Max(0.04, FfmpegRunner.ParseNumber(f[2])), CenterX = FfmpegRunner.ParseNumber(f[3]), CenterY = FfmpegRunner.ParseNumber(f[4]), Scale = Math.Max(0.01, FfmpegRunner.ParseNumber(f[5])), Rot = FfmpegRunner.ParseNumber(f[6]), Opacity = Theme.Clamp(FfmpegRunner.ParseNumber(f[7]), 0, 1), Mode = (int)FfmpegRunner.ParseNumber(f[8]), Follow = f[9] == "1",
      Warp = (f.Length >= 11 && f[10].Length > 0) ? f[10].Split(',').Select(tt => (float)FfmpegRunner.ParseNumber(tt)).ToArray() : null, FadeIn = f.Length >= 12 ? Math.Max(0, FfmpegRunner.ParseNumber(f[11])) : 0, FadeOut = f.Length >= 13 ? Math.Max(0, FfmpegRunner.ParseNumber(f[12])) : 0 });
   }
   else if(k == "OKey" && pd.OClips.Count > 0) {
    string[] f = v.Split('|'); OClip o = pd.OClips[pd.OClips.Count - 1];
    if(f.Length >= 4) {
     // Time is floored at 0, opacity is clamped to 0..1, and an empty image field becomes null.
     OKey ky = new OKey(){ Time = Math.Max(0, FfmpegRunner.ParseNumber(f[0])), Opacity = Theme.Clamp(FfmpegRunner.ParseNumber(f[2]), 0, 1), Img = f[3].Length > 0 ? Base64Decode(f[3]) : null };
     // A corner list is accepted only when it has exactly eight numbers; otherwise Corners stays
     // unset.
     if(f[1].Length > 0) { float[] corners = f[1].Split(',').Select(tt => (float)FfmpegRunner.ParseNumber(tt)).ToArray(); if(corners.Length == 8) ky.Corners = corners; }
     // A keyframe is kept only when HasQ is true or it carries an image.
     if(ky.HasQ || ky.Img != null) o.Keys.Add(ky);
    }
   }
   else if(k == "OTrack" && pd.OClips.Count > 0) {
    string[] f = v.Split('|'); OClip o = pd.OClips[pd.OClips.Count - 1];
    // Both arrays are assigned first; if HasTrack is then false, both are reset to null together.
    if(f.Length == 2) { o.Ref = f[0].Split(',').Select(t => (float)FfmpegRunner.ParseNumber(t)).ToArray(); o.Track = f[1].Split(',').Select(t => (float)FfmpegRunner.ParseNumber(t)).ToArray(); if(!o.HasTrack) { o.Ref = null; o.Track = null; } }
   }
   else if(k == "Clip") {
    // Clip lines whose field count is not exactly four are skipped.
    string[] f = v.Split('|'); if(f.Length != 4) continue;
    pd.Clips.Add(new Clip(){ File = Base64Decode(f[0]), From = FfmpegRunner.ParseNumber(f[1]), To = FfmpegRunner.ParseNumber(f[2]), Volume = FfmpegRunner.ParseNumber(f[3]) });
   }
  }
  // An Audio header becomes an ordinary audio clip on lane 3 starting at 0, with To = 1e6 as an
  // open end. Music is then cleared, so the loaded data holds that audio only once.
  if(pd.Music != null) { pd.AClips.Add(new AClip() { File = pd.Music, From = 0, To = 1e6, Start = 0, Volume = pd.MusicVol, Lane = 3 }); pd.Music = null; }
  return pd;
 }
 /// <summary>
 /// Replaces all three lists outright; clamping the selection indices is left to the AfterEdit call
 /// that follows.
 /// </summary>
 void Restore(string s) {
  var pd = Parse(s);
  Clips = pd.Clips; AClips = pd.AClips; OClips = pd.OClips;
 }
 void Commit(string before) {
  // A null snapshot or an unchanged state adds no undo entry, so no-op edits also leave the redo
  // list alone.
  if(before == null || before == Snap()) return;
  // History is capped at 100 entries by dropping the oldest.
  undo.Add(before); if(undo.Count > 100) undo.RemoveAt(0);
  // Any real new change discards the redo history.
  redo.Clear();
  // Changes made during startupImport do not mark the project as modified.
  if(!startupImport) dirty = true;
 }
 /// <summary>
 /// Nothing runs while Busy. The snapshot must be taken before a() runs so that Commit can compare
 /// the old state with the new one.
 /// </summary>
 void Edit(Action a) { if(Busy) return; string before = Snap(); a(); Commit(before); AfterEdit(); }
 /// <summary>
 /// Clamps indices after lists shrink: with three clips, Sel 2 and one clip deleted, Sel becomes 1;
 /// with no clips it becomes -1. Empty audio or overlay lists give -1 through Count - 1.
 /// </summary>
 void AfterEdit() { PausePlayback(); ShowFrameLayer(); if(Sel >= Clips.Count) Sel = Clips.Count - 1; if(Clips.Count == 0) Sel = -1; if(AudioSel >= AClips.Count) AudioSel = AClips.Count - 1; if(OverlaySel >= OClips.Count) OverlaySel = OClips.Count - 1; Playhead = Theme.Clamp(Playhead, 0, Total); UpdateAll(); RequestFrame(); }
 /// <summary>
 /// The current state goes onto redo before restoring, so Redo can return to it. dirty is set
 /// unconditionally, and missing media info is re-probed.
 /// </summary>
 void Undo() { if(Busy || undo.Count == 0) return; redo.Add(Snap()); string s = undo[undo.Count - 1]; undo.RemoveAt(undo.Count - 1); Restore(s); dirty = true; ReprobeMissing(); AfterEdit(); }
 /// <summary>
 /// Mirrors Undo, with the undo and redo lists swapped.
 /// </summary>
 void Redo() { if(Busy || redo.Count == 0) return; undo.Add(Snap()); string s = redo[redo.Count - 1]; redo.RemoveAt(redo.Count - 1); Restore(s); dirty = true; ReprobeMissing(); AfterEdit(); }

 /// <summary>
 /// Probes only files that have no cached info, and ignores failures so an unreadable file does not
 /// block undo or redo.
 /// </summary>
 void ReprobeMissing() {
  foreach(AClip a in AClips) if(FfmpegRunner.Cached(a.File) == null) { try { FfmpegRunner.Info(a.File); } catch { } }
  foreach(Clip c in Clips) if(FfmpegRunner.Cached(c.File) == null) { try { FfmpegRunner.Info(c.File); } catch { } }
 }

 // ==================== SELECTION / EDIT OPERATIONS ====================
 public void SelectClip(int i) { Sel = i; UpdateInspector(); timeline.Invalidate(); }

 /// <summary>
 /// Audio, overlay and video selections exclude one another by setting the others to -1;
 /// SelectClip, by contrast, leaves AudioSel and OverlaySel as they are.
 /// </summary>
 public void SelectA(int i) { AudioSel = i; OverlaySel = -1; Sel = -1; UpdateInspector(); timeline.Invalidate(); preview.Invalidate(); }
 public void SelectO(int i) { OverlaySel = i; AudioSel = -1; Sel = -1; UpdateInspector(); timeline.Invalidate(); preview.Invalidate(); }
 public void Deselect() { AudioSel = -1; OverlaySel = -1; Sel = -1; UpdateInspector(); timeline.Invalidate(); preview.Invalidate(); }

 public void MoveClip(int from, int ins) {
  // ins is a gap index between clips, so inserting at from or from + 1 leaves the order unchanged.
  if(ins == from || ins == from + 1) return;
  Edit(delegate(){
   Clip c = Clips[from]; Clips.RemoveAt(from);
   // zoomLevels is moved together with Clips so each zoom value stays at its clip's index.
   double z = zoomLevels.Z(from); zoomLevels.RemoveAt(from);
   // Removing the clip first shifts later indices down by one: with from 1 and ins 4, the clip
   // lands at index 3.
   int to = ins > from ? ins - 1 : ins;
   Clips.Insert(to, c);
   zoomLevels.Insert(to, z);
   Sel = to;
  });
 }

 /// <summary>
 /// Updates the preview during a trim drag without committing anything; the caller's snapshot is
 /// committed later through EndTrim.
 /// </summary>
 public void TrimLive(int idx, bool left) {
  PausePlayback(); ShowFrameLayer();
  Clip c = Clips[idx];
  // The left edge shows the clip start, and the right edge shows 0.04 s before the clip's end.
  Playhead = left ? ClipStart(idx) : ClipStart(idx) + c.Dur - 0.04;
  // uiSet is raised while setting the numeric fields so that ApplyRange returns early instead of
  // turning these updates into edits.
  uiSet = true; numFrom.Value = Dec(c.From); numTo.Value = Dec(c.To); durationLabel.Text = FfmpegRunner.FormatTimecode(c.Dur); uiSet = false;
  UpdateTime(); statusRight.Text = Clips.Count + " clip  •  durata " + FfmpegRunner.FormatTimecode(Total); RequestFrame();
 }

 /// <summary>
 /// The caller supplies the snapshot taken before the trim began, so the whole drag becomes one
 /// undo step.
 /// </summary>
 public void EndTrim(string before) { Commit(before); UpdateAll(); }

 /// <summary>
 /// With an audio clip selected the playhead splits that audio clip; otherwise it splits the video
 /// clip under the playhead.
 /// </summary>
 void Split() { if(AudioSel >= 0 && AudioSel < AClips.Count) SplitAudioAt(Playhead); else SplitAt(Playhead); }
 public void SplitAt(double t) {
  int idx; double src;
  // Locate maps timeline time to a clip index and a source time; if no clip is found, nothing
  // happens.
  if(!Locate(t, out idx, out src)) return;
  var c = Clips[idx];
  // The cut must lie more than 0.1 s inside the clip's source range, so neither part is shorter
  // than that.
  if(src <= c.From + 0.1 || src >= c.To - 0.1) { SetStatus("Posiziona il cursore all'interno di un clip per dividerlo."); return; }
  Edit(delegate() {
   // The code that follows assumes ClipSplitter has placed the right-hand part at idx + 1.
   new ClipSplitter { idx = idx, src = src, c = c, owner = this }.SplitClip();
   Clip right = Clips[idx + 1];
   right.Zoom = 1; right.PosX = 0.5; right.PosY = 0.5;   // the zoom refers to the left part
   zoomLevels.Insert(idx + 1, zoomLevels.Z(idx));   // the part on the right starts from the same level as the original clip
  });
 }

 /// <summary>
 /// Recentres the selected clip's position as an undoable edit.
 /// </summary>
 void CenterZoomPos() { if(Sel < 0 || Sel >= Clips.Count) return; var c = Clips[Sel]; Edit(delegate(){ c.PosX = 0.5; c.PosY = 0.5; }); }
 public void ToggleTransition() {
  // Sel must be above 0 because the first clip has no previous clip to dissolve from. The value
  // toggles between 0 and 0.5 s.
  if(Busy || Sel <= 0 || Sel >= Clips.Count) return;
  var c = Clips[Sel];
  Edit(delegate(){ c.TransIn = (c.TransIn > 0) ? 0 : 0.5; });
  // Runs after Edit, so it reads the newly toggled value.
  if(c.TransIn > 0) SetStatus("Dissolvenza di " + FfmpegRunner.FormatNumber(c.TransIn) + " s con il clip precedente (modificabile nel pannello a destra).");
 }
 /// <summary>
 /// Refreshes the preview during live effect changes without recording an undo step.
 /// </summary>
 public void FxLive() { PausePlayback(); ShowFrameLayer(); UpdateInspector(); timeline.Invalidate(); }

 /// <summary>
 /// Out-of-range indices are ignored; a valid removal goes through Edit, so it can be undone.
 /// </summary>
 public void DeletePoint(int idx, int k) { if(idx < 0 || idx >= Clips.Count || k < 0 || k >= Clips[idx].Envelope.Count) return; Edit(delegate(){ Clips[idx].Envelope.RemoveAt(k); }); }

 public void ResetAudioSel() {
  // The audio-clip reset also moves the clip back to lane 2; the video-clip reset uses AudioTo =
  // 1e9 as an open end.
  if(AudioSel >= 0 && AudioSel < AClips.Count) { AClip a = AClips[AudioSel]; Edit(delegate(){ a.Volume = 1; a.FadeIn = 0; a.FadeOut = 0; a.Envelope.Clear(); a.Lane = 2; }); }
  else if(Sel >= 0 && Sel < Clips.Count) { var c = Clips[Sel]; Edit(delegate(){ c.Volume = 1; c.AFadeIn = 0; c.AFadeOut = 0; c.Envelope.Clear(); c.AFrom = 0; c.AudioTo = 1e9; }); }
 }

 // Split the clip-audio at time t (on the timeline) into two independent clips.
 public void SplitAudioAt(double t) {
  // Only acts when an audio clip is selected, and the cut must lie more than 0.1 s inside it.
  if(AudioSel < 0 || AudioSel >= AClips.Count) return;
  int idx = AudioSel; AClip a = AClips[idx];
  if(t <= a.Start + 0.1 || t >= a.End - 0.1) { SetStatus("Posiziona il cursore all'interno del clip audio per dividerlo."); return; }
  Edit(delegate() {
   AClip right = a.Copy();
   // Converts timeline time into source time: with Start 10, From 2 and t 15, the cut is at 7 s in
   // the source.
   double at = a.From + (t - a.Start);
   right.Start = t; right.From = at;
   a.To = at;
   right.FadeIn = 0; a.FadeOut = 0;   // no fade at the cut
   // split the keyframes at the same instant; the left part keeps the first point past the cut,
   // so its curve runs on to the cut as before, and the right part already holds them all in its
   // copy, in source time
   for(int k = a.Envelope.Count - 1; k > 0; k--) if(a.Envelope[k - 1].Time > at) a.Envelope.RemoveAt(k);
   // The right part goes directly after the left part and becomes the selection.
   AClips.Insert(idx + 1, right);
   AudioSel = idx + 1;
  });
 }

 /// <summary>
 /// Same bounds check and undoable removal as DeletePoint, applied to an audio clip's envelope.
 /// </summary>
 public void DeleteAPoint(int idx, int k) { if(idx < 0 || idx >= AClips.Count || k < 0 || k >= AClips[idx].Envelope.Count) return; Edit(delegate(){ AClips[idx].Envelope.RemoveAt(k); }); }
 public void ToggleDetach() {
  if(Busy || Sel < 0 || Sel >= Clips.Count) return;
  var c = Clips[Sel]; int idx = Sel;
  // If the clip is already detached, only its own audio is turned back on; any audio clip made
  // earlier stays on the timeline.
  if(c.NoAudio) { Edit(delegate(){ c.NoAudio = false; }); return; }
  Media m = FfmpegRunner.Cached(c.File);
  // Refuses only when cached info says there is no audio; media without cached info goes ahead.
  if(m != null && !m.HasAudio) { SetStatus("Questo clip non ha audio."); return; }
  Edit(delegate() {
   c.NoAudio = true;
   // The new clip covers the source span the clip's audio plays and starts where that audio is
   // heard on the timeline, on lane 2.
   AClip a = new AClip() { File = c.File, From = c.From + c.AudioTrimIn, To = c.From + c.AOut, Start = ClipStart(idx) + c.AudioTrimIn, Volume = c.Volume, FadeIn = c.AFadeIn, FadeOut = c.AFadeOut, Lane = 2 };
   // Points are copied into new objects so that editing one envelope does not change the other.
   foreach(EnvelopePoint q in c.Envelope) { EnvelopePoint nq = new EnvelopePoint(); nq.Time = q.Time; nq.Gain = q.Gain; a.Envelope.Add(nq); }
   AClips.Add(a);
  });
  SetStatus("Audio separato: ora e' un clip indipendente nella corsia AUDIO 2.");
 }

 // ==================== IMPORT ====================

 void ApplyFx() {
  // Skips programmatic field updates (uiSet) and changes made while Busy.
  if(uiSet || Busy) return;
  if(AudioSel >= 0 && AudioSel < AClips.Count) {
   // A selected audio clip takes precedence; only its fades are applied.
   AClip a = AClips[AudioSel]; double fi = (double)numAFi.Value, fo = (double)numAFo.Value;
   Edit(delegate(){ a.FadeIn = fi; a.FadeOut = fo; });
   return;
  }
  if(Sel < 0 || Sel >= Clips.Count) return;
  // All values are read before Edit runs. The position fields are percentages, so 50 becomes 0.5.
  Clip c = Clips[Sel]; double vfi = (double)numVideoFadeIn.Value, vfo = (double)numVideoFadeOut.Value, afi = (double)numAFi.Value, afo = (double)numAFo.Value, trn = (double)numTrans.Value, px = (double)numPX.Value / 100, py = (double)numPY.Value / 100; int cix = Sel;
  // When the clip is centred at zoom 1, ResetZ is called for its index.
  Edit(delegate(){ c.VFadeIn = vfi; c.VFadeOut = vfo; c.AFadeIn = afi; c.AFadeOut = afo; c.TransIn = trn; c.PosX = px; c.PosY = py; if(px == 0.5 && py == 0.5 && c.Zoom == 1) ResetZ(cix); });
 }

 public void DeleteSel() {
  if(Busy) return;
  // Deletion order is overlay first, then audio clip, then video clip.
  if(OverlaySel >= 0 && OverlaySel < OClips.Count) { int oi = OverlaySel; Edit(delegate(){ OClips.RemoveAt(oi); OverlaySel = -1; }); return; }
  if(AudioSel >= 0 && AudioSel < AClips.Count) { int ai = AudioSel; Edit(delegate(){ AClips.RemoveAt(ai); AudioSel = -1; }); return; }
  if(Sel < 0 || Sel >= Clips.Count) return;
  int i = Sel;
  // The matching zoomLevels entry is removed only when it exists, which keeps the two lists
  // aligned.
  Edit(delegate(){ Clips.RemoveAt(i); if(Sel >= 0 && Sel < zoomLevels.Len) zoomLevels.RemoveAt(i); });
 }

 /// <summary>
 /// A copy is stored, so later edits to the original do not change what gets pasted.
 /// </summary>
 void CopyAudio() { if(AudioSel >= 0 && AudioSel < AClips.Count) { aClipboard = AClips[AudioSel].Copy(); SetStatus("Clip audio copiato: Ctrl+V lo incolla alla posizione del cursore."); } }
 void PasteAudio() {
  if(aClipboard == null) return;
  // Each paste copies again, so repeated pastes give independent clips placed at the playhead.
  AClip n = aClipboard.Copy(); n.Start = Playhead;
  Edit(delegate(){ AClips.Add(n); AudioSel = AClips.Count - 1; });
 }

 /// <summary>
 /// Overlay and audio duplicates are appended at the playhead; a video duplicate is inserted right
 /// after its original.
 /// </summary>
 public void DuplicateSel() {
  if(OverlaySel >= 0 && OverlaySel < OClips.Count) { int oi = OverlaySel; Edit(delegate(){ OClip o = OClips[oi].Copy(); o.Start = Playhead; OClips.Add(o); OverlaySel = OClips.Count - 1; }); return; }
  if(AudioSel >= 0 && AudioSel < AClips.Count) { int ai = AudioSel; Edit(delegate(){ AClip a = AClips[ai].Copy(); a.Start = Playhead; AClips.Add(a); AudioSel = AClips.Count - 1; }); return; }
  DuplicateVideo();
 }

 /// <summary>
 /// The copy takes the original's zoom level, or 1.0 when zoomLevels has no entry at that index.
 /// </summary>
 void DuplicateVideo() { int i = Sel; if(i < 0 || i >= Clips.Count) return; Edit(delegate(){ Clip cp = Clips[i].Copy(); double z = i < zoomLevels.Len ? zoomLevels.Z(i) : 1.0; Clips.Insert(i + 1, cp); zoomLevels.Insert(i + 1, z); Sel = i + 1; }); }

 void ApplyRange() {
  if(uiSet || Busy) return;
  // Clamped to the media length, or to 99999 when no info is cached: with a 10 s file and From 12,
  // From becomes 9.9 and To at least 10.
  if(AudioSel >= 0 && AudioSel < AClips.Count) { AClip a = AClips[AudioSel]; Media m = FfmpegRunner.Cached(a.File); double mx = m != null ? m.Duration : 99999; double f = Theme.Clamp((double)numFrom.Value, 0, mx - 0.1), t = Theme.Clamp((double)numTo.Value, f + 0.1, mx); Edit(delegate(){ a.From = f; a.To = t; }); return; }
  if(Sel < 0 || Sel >= Clips.Count) return; int i = Sel; double ff = (double)numFrom.Value, ft = (double)numTo.Value;
  Media mm = FfmpegRunner.Cached(Clips[i].File); double mxx = mm != null ? mm.Duration : 99999;
  // To always ends at least 0.1 s after From, so the range can never be empty or reversed.
  ff = Theme.Clamp(ff, 0, mxx - 0.1); ft = Theme.Clamp(ft, ff + 0.1, mxx);
  // The clip is looked up inside the delegate using the index captured before Edit ran.
  Edit(delegate() { Clip c = Clips[i]; c.From = ff; c.To = ft; });
 }

 /// <summary>
 /// Audio files go to lane 3 at the playhead. If probing fails, an error is shown and nothing is
 /// added. The index is clamped to 0..Count.
 /// </summary>
 void AddClipAt(string file, int index, double trans = 0) {
  if(IsAudioExt(file)) { AddAudioFiles(new string[]{ file }, Playhead, 3); return; }   // audio goes to the "Music" editable lane
  Media m;
  try { m = FfmpegRunner.Info(file); } catch(Exception ex) { Error(ex.Message); return; }
  index = Math.Max(0, Math.Min(Clips.Count, index));
  Edit(delegate() {
   Clip c = new Clip(); c.File = file; c.From = 0; c.To = m.Duration; c.Volume = 1; c.TransIn = trans;
   Clips.Insert(index, c);
   double z = index < zoomLevels.Len ? zoomLevels.Z(index) : 1.0;   // the added video takes on the zoom level of the one it is inserted over
   zoomLevels.Insert(index, z);
  });
  // After the insert, the playhead moves to the new clip's start and the timeline scrolls to show
  // it.
  Playhead = ClipStart(index); UpdateTime(); timeline.EnsureVisible(Playhead); RequestFrame();
 }

 /// <summary>
 /// Matching is case-insensitive; any other extension is treated as a video or image clip.
 /// </summary>
 static bool IsAudioExt(string f) { string e = Path.GetExtension(f).ToLowerInvariant(); return e == ".mp3" || e == ".wav" || e == ".m4a" || e == ".aac" || e == ".flac" || e == ".ogg" || e == ".wma"; }

 void PickVideos() {
  using(OpenFileDialog d = new OpenFileDialog {
   Filter = "Video, audio e immagini|*.mp4;*.mov;*.mkv;*.avi;*.webm;*.m4v;*.mp3;*.wav;*.m4a;*.aac;*.flac;*.ogg;*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.svg;*.svgz;*.ai;*.pdf|Tutti i file|*.*",
   Multiselect = true, Title = "Importa" }) {
   // An index of -1 is passed as the insertion index for files picked in the dialog.
   if(d.ShowDialog() == DialogResult.OK) HandleFileDrop(d.FileNames, -1);
  }
 }

 void HandleFileDrop(string[] files, int index) {
  if(files == null || Busy) return;
  // Only a single dropped .evp file opens as a project; any other set of files, even one
  // containing .evp files, is imported.
  if(files.Length == 1 && files[0].EndsWith(".evp", StringComparison.OrdinalIgnoreCase)) OpenProject(files[0]);
  else ImportFiles(files, true, index);
 }

 public void DropOnTimeline(IDataObject d, int index) {
  if(Busy) return;
  // Text drops beginning with "EVFILE|" carry a file path after that seven-character prefix and
  // are added as a clip at the drop index.
  if(d.GetDataPresent(DataFormats.FileDrop)) HandleFileDrop((string[])d.GetData(DataFormats.FileDrop), index);
  else { string txt = d.GetDataPresent(DataFormats.StringFormat) ? (string)d.GetData(DataFormats.StringFormat) : null; if(txt != null && txt.StartsWith("EVFILE|")) AddClipAt(txt.Substring(7), index); }
 }

}
