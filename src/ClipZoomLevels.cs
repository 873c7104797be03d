using System.Collections.Generic;
using System.Windows.Forms;

partial class NiceVideoMaker : Form
{
    // Livelli di zoom per clip, allineati per indice con Clips.
    sealed class ClipZoomLevels
    {
        readonly List<double> levels = new List<double>();
        public int Len { get { return levels.Count; } }
        // An index with no stored level reads as 1.0 (no zoom).
        public double Z(int i) { return i >= 0 && i < levels.Count ? levels[i] : 1.0; }
        // Inserting past the end fills the gap with 1.0, so later indices stay aligned.
        public void Insert(int i, double z) { while (levels.Count < i) levels.Add(1.0); levels.Insert(i, z); }
        public void RemoveAt(int i) { if (i >= 0 && i < levels.Count) levels.RemoveAt(i); }
    }

    readonly ClipZoomLevels zoomLevels = new ClipZoomLevels();

    void ResetZ(int i) { if (i < zoomLevels.Len) { zoomLevels.RemoveAt(i); zoomLevels.Insert(i, 1.0); } }
}
