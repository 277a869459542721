namespace tester_app_mp4_exporter
{
    /// <summary>
    /// The metadata block in front of one GOP: the per-frame meta tag of its key frame, which sits
    /// between the access unit delimiter and the VPS (HEVC) or SPS (H.264).
    /// </summary>
    internal sealed class G2GopMetadataBlock
    {
        public int Index;
        public int MetadataStartOffset;
        public int AudOffset;
        public int VpsOffset;
        public float? FrameRate;
        public G2MetadataRecord[] Floats;
    }
}
