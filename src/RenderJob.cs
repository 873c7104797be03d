using System.Collections.Generic;

partial class NiceVideoMaker {
    // One export: copies of the edit, rendered off the UI thread.
    sealed class RenderJob {
        public string output;
        public RenderOpt Options;
        public NiceVideoMaker Owner;
        public List<Clip> VideoClips;
        public List<AClip> AudioClips;
        public List<OClip> OverlayClips;
        public string Music;
        public double MusicVolume = 1;
        // Length of the edit (the timeline's Total); Render computes the same sum from VideoClips.
        public double total;

        /// <summary>
        /// Renders to output with progress on the owner's bar; a cancel throws
        /// OperationCanceledException.
        /// </summary>
        public void Run() {
            FfmpegRunner.ResetCancel();
            FfmpegRunner.Render(VideoClips, AudioClips, OverlayClips, Music, MusicVolume, output, Options, Owner.SetProgress);
            Owner.SetProgress(-1);
        }
    }
}
