namespace FenmeLia
{
    /// <summary>Packet types of the FenmeLia wire protocol (first byte of each frame).</summary>
    public enum MessageType : byte
    {
        AuthReq = 1,
        AuthResp,
        Frame,
        FrameDelta,
        FrameAck,
        CursorShape,
        Mouse,
        Key,
        Quality,
        SelectMonitor,
        Clipboard,
        ClipboardFileOffer,
        ClipboardFilePullReq,
        ChatMessage,
        Ping,
        FileListReq,
        FileListResp,
        FileDownloadReq,
        FileStart,
        FileChunk,
        FileEnd,
        BlockClientInput,
        PrivacyScreen,
        ElevateAdminReq,
        AudioControl,
        AudioFrame,
        RemoteSelfUpdate,
        RemoteSelfUpdateResp,
        RemoteAction,
        SystemInfoResp
    }

    public sealed class Packet
    {
        public Packet(MessageType type, byte[] payload)
        {
            Type = type;
            Payload = payload ?? new byte[0];
        }

        public MessageType Type { get; private set; }
        public byte[] Payload { get; private set; }
    }

    /// <summary>A computer found on the LAN (UDP scan) or on the relay under the same account.</summary>
    public sealed class DiscoveredPeer
    {
        public string DeviceId { get; set; }
        public string MachineName { get; set; }
        public string TechnicianName { get; set; }
        public string IpAddress { get; set; }
        public int TcpPort { get; set; }
        public string Version { get; set; }
        public bool IsLan { get; set; }
        public bool IsSameAccount { get; set; }
    }

    /// <summary>One line of the host's shared-folder listing.</summary>
    public sealed class RemoteFileEntry
    {
        public string Name { get; set; }
        public long Size { get; set; }
        public string LastModified { get; set; }
    }
}
