/*
 * Defines the protocol and app version numbers, the one-byte message type codes, and a status note
 * text shared by both ends.
 */
using System.Buffers.Binary;

namespace JalsaRio.Shared;

public static class ProtocolInfo
{
    public const int Version = 3;
    public const string AppVersion = "2.8.6";
}

public enum PacketType : byte
{
    Challenge = 1,
    Hello = 2,
    Welcome = 3,
    Start = 4,
    Frame = 5,
    Stop = 6,
    Ping = 7,
    Error = 8,
    Command = 9,
    StudentStatus = 10,
    FileChunk = 11,
    PairRequest = 12,
    PairProof = 13,
}

public static class StatusNotes
{
    public const string KeyMismatch = "KEY_MISMATCH";
}
