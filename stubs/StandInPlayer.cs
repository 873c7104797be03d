// Stand-in: plain player used by WmpHost.Player when the Windows Media Player ActiveX can't be
// hosted (Mono). It only keeps time: no picture, no sound. Public so `dynamic` can bind to it.
using System;
using System.Diagnostics;
using System.IO;

public sealed class StandInPlayer
{
    string url = "";
    double duration;   // seconds from the MP4 header; 0 = unknown (the caller stops at its own end)

    public StandInPlayer() { controls = new StandInControls(this); }

    public string uiMode { get; set; } = "full";
    public bool stretchToFit { get; set; }
    public StandInControls controls { get; }

    /// <summary>Setting it loads the file stopped at 0; "" unloads.</summary>
    public string URL
    {
        get { return url; }
        set { controls.stop(); url = value ?? ""; duration = url.Length > 0 ? Mp4Duration(url) : 0; }
    }

    /// <summary>1 stopped, 2 paused, 3 playing, 8 media ended.</summary>
    public int playState { get { controls.Update(); return controls.state; } }

    internal double Duration { get { return duration; } }
    internal bool Loaded { get { return url.Length > 0; } }

    // Duration from the movie header (moov/mvhd) of an MP4; 0 when it can't be read.
    static double Mp4Duration(string path)
    {
        try
        {
            using (var r = new BinaryReader(File.OpenRead(path)))
            {
                long end = r.BaseStream.Length, pos = 0;
                while (pos + 8 <= end)
                {
                    r.BaseStream.Position = pos;
                    long size = ReadU32(r); string type = System.Text.Encoding.ASCII.GetString(r.ReadBytes(4));
                    if (size == 1) size = (long)ReadU64(r); else if (size == 0) size = end - pos;
                    if (size < 8) return 0;
                    if (type == "moov") { end = pos + size; pos += 8; continue; }   // descend into moov
                    if (type == "mvhd")
                    {
                        int version = r.ReadByte(); r.ReadBytes(3);
                        if (version == 1) { r.ReadBytes(16); uint ts = ReadU32(r); ulong d = ReadU64(r); return ts > 0 ? d / (double)ts : 0; }
                        r.ReadBytes(8); uint ts0 = ReadU32(r); uint d0 = ReadU32(r); return ts0 > 0 ? d0 / (double)ts0 : 0;
                    }
                    pos += size;
                }
            }
        }
        catch { }
        return 0;
    }
    static uint ReadU32(BinaryReader r) { var b = r.ReadBytes(4); return b.Length < 4 ? 0 : (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]); }
    static ulong ReadU64(BinaryReader r) { ulong hi = ReadU32(r); return hi << 32 | ReadU32(r); }
}

public sealed class StandInControls
{
    readonly StandInPlayer owner;
    readonly Stopwatch clock = new Stopwatch();
    double basePos;            // position when the clock was last (re)started
    internal int state = 1;

    internal StandInControls(StandInPlayer owner) { this.owner = owner; }

    public void play()
    {
        if (!owner.Loaded) return;
        Update();
        if (state == 8) basePos = 0;   // played to the end: start over
        if (state != 3) { state = 3; clock.Restart(); }
    }
    public void pause() { Update(); if (state == 3) { basePos += clock.Elapsed.TotalSeconds; clock.Reset(); state = 2; } }
    public void stop() { clock.Reset(); basePos = 0; state = 1; }

    /// <summary>Seconds; advances in real time while playing.</summary>
    public double currentPosition
    {
        get { Update(); return basePos + (state == 3 ? clock.Elapsed.TotalSeconds : 0); }
        set
        {
            double d = owner.Duration;
            basePos = Math.Max(0, d > 0 ? Math.Min(value, d) : value);
            if (state == 3) clock.Restart(); else if (state == 8) state = 2;
        }
    }

    // Ends playback once the position passes a known duration.
    internal void Update()
    {
        double d = owner.Duration;
        if (state == 3 && d > 0 && basePos + clock.Elapsed.TotalSeconds >= d) { clock.Reset(); basePos = d; state = 8; }
    }
}
