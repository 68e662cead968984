namespace MeldeDor.Shared.Voice;

/// <summary>The first byte of a datagram a client sends to the voice socket.</summary>
public enum VoicePacketType : byte
{
    /// <summary>Opens the association: followed by the 16-byte token of the Welcome packet.</summary>
    Hello = 1,

    /// <summary>One voice frame: u16 sequence, u16 length, the bytes.</summary>
    Frame = 2,
}
