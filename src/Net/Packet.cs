namespace WeldeVex.Net;

/// <summary>
/// Represents a packet containing data and an opcode.
/// </summary>
public struct Packet
{
    public ushort Op;
    /// <summary>
    /// Struct copies share this array; a default Packet holds null here.
    /// </summary>
    public byte[] Data;
}
