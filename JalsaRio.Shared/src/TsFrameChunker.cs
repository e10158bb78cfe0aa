/*
 * Splits a byte stream of 188-byte MPEG transport stream packets into whole video frames. Feed
 * holds a partial packet between calls and hands each full packet to HandlePacket, which learns
 * the PMT PID from the PAT and the video PID from the PMT. It then starts a new frame at each
 * video packet that opens a PES unit. Finished frames get their PES length filled in by
 * WithPesLength, Flush emits the frame still in progress, and Reset also forgets the stream
 * tables. LatestPsi offers the last PAT and PMT packets together, and FillerAfter builds padding
 * video whose continuity counters carry on from a keyframe.
 */
using System.Buffers.Binary;

namespace JalsaRio.Shared;

public sealed class TsFrameChunker
{
    private const int PacketSize = 188;

    /// <summary>
    /// Holds the start of a packet split across Feed calls; _pendingLength counts its valid bytes.
    /// </summary>
    private readonly byte[] _pending = new byte[PacketSize];
    /// <summary>
    /// Packets of the frame being built, in arrival order, with room for 256 KiB reserved up front.
    /// </summary>
    private readonly List<byte> _current = new(262144);
    private int _pendingLength;
    private bool _currentKey;
    private bool _currentHasVideo;
    /// <summary>
    /// Learned from the PAT and PMT, and null until those tables are seen; no frame boundary is
    /// found while _videoPid is null.
    /// </summary>
    private int? _pmtPid;
    private int? _videoPid;
    private byte[]? _psi;
    private byte[]? _patPacket;
    private byte[]? _pmtPacket;

    public byte[]? LatestPsi => _psi;
    public int? VideoPid => _videoPid;

    /// <summary>
    /// Returns null when no video PID is known or the keyframe has no packet on it. The filler is
    /// 192 packets on that PID whose continuity counters follow the keyframe's last one, mod 16:
    /// after a last counter of 14 they run 15, 0, 1 and so on.
    /// </summary>
    public static byte[]? FillerAfter(TsFrame keyframe, int? videoPid)
    {
        if (videoPid is not { } pid)
        {
            return null;
        }
        var lastContinuity = -1;
        for (var i = 0; i + PacketSize <= keyframe.Data.Length; i += PacketSize)
        {
            if (((keyframe.Data[i + 1] & 0x1F) << 8 | keyframe.Data[i + 2]) == pid)
            {
                lastContinuity = keyframe.Data[i + 3] & 0x0F;
            }
        }
        if (lastContinuity < 0)
        {
            return null;
        }
        // Every byte starts as 0xFF, so the payload left after the headers is filler bytes.
        var filler = new byte[192 * PacketSize];
        Array.Fill(filler, (byte)0xFF);
        for (var n = 0; n < 192; n++)
        {
            var offset = n * PacketSize;
            filler[offset] = 0x47;
            // Only the first packet sets the payload-unit-start bit, so the 192 packets form one
            // PES unit.
            filler[offset + 1] = (byte)((n == 0 ? 0x40 : 0x00) | ((pid >> 8) & 0x1F));
            filler[offset + 2] = (byte)(pid & 0xFF);
            filler[offset + 3] = (byte)(0x10 | ((lastContinuity + 1 + n) & 0x0F));
        }
        // 192 packets of 184 payload bytes give 35328; minus the 6 bytes up to and including the
        // length field leaves 35322, which fits the 16-bit field.
        var pesLength = 192 * (PacketSize - 4) - 6;
        // A video PES header with no optional fields, followed by an H.264 start code and a
        // filler-data NAL unit header.
        new byte[] { 0x00, 0x00, 0x01, 0xE0, (byte)(pesLength >> 8), (byte)(pesLength & 0xFF), 0x80, 0x00, 0x00, 0x00, 0x00, 0x00, 0x01, 0x0C }.CopyTo(filler, 4);
        // The last byte becomes the stop bit that ends the NAL payload.
        filler[^1] = 0x80;
        return filler;
    }

    public List<TsFrame> Feed(ReadOnlySpan<byte> data)
    {
        var frames = new List<TsFrame>();
        var index = 0;
        // Completes a packet left from the previous call first; with 100 bytes pending and 50 new
        // ones, 150 are held and no frame is returned.
        if (_pendingLength > 0)
        {
            var take = Math.Min(PacketSize - _pendingLength, data.Length);
            data[..take].CopyTo(_pending.AsSpan(_pendingLength));
            _pendingLength += take;
            index = take;
            if (_pendingLength < PacketSize)
            {
                return frames;
            }

            HandlePacket(_pending, frames);
            _pendingLength = 0;
        }
        while (index < data.Length)
        {
            // Skips one byte at a time until a sync byte, to regain packet alignment; this also
            // drops stray bytes before a held partial packet, so it always starts in sync.
            if (data[index] != 0x47)
            {
                index++;
                continue;
            }
            if (data.Length - index < PacketSize)
            {
                break;
            }

            HandlePacket(data.Slice(index, PacketSize), frames);
            index += PacketSize;
        }
        // Fewer than 188 bytes remain here, so they fit in _pending.
        var remaining = data.Length - index;
        if (remaining > 0)
        {
            data[index..].CopyTo(_pending);
            _pendingLength = remaining;
        }
        return frames;
    }

    public void Reset()
    {
        _pendingLength = 0;
        _current.Clear();
        _currentHasVideo = false;
        _currentKey = false;
        _pmtPid = null;
        _videoPid = null;
        _psi = null;
        _patPacket = null;
        _pmtPacket = null;
    }

    /// <summary>
    /// Emits the frame in progress, as at the end of a stream; returns null while no video packet
    /// has started a frame.
    /// </summary>
    public TsFrame? Flush()
    {
        if (!_currentHasVideo)
        {
            return null;
        }
        var frame = new TsFrame(WithPesLength(_current.ToArray()), _currentKey);
        _current.Clear();
        _currentHasVideo = false;
        _currentKey = false;
        return frame;
    }

    private void HandlePacket(ReadOnlySpan<byte> p, List<TsFrame> output)
    {
        var payloadStart = (p[1] & 0x40) != 0;
        var pid = ((p[1] & 0x1F) << 8) | p[2];
        var adaptation = (p[3] >> 4) & 0x03;
        var payloadOffset = 4;
        // Adaptation control 2 or 3 puts an adaptation field first; its length byte and body are
        // skipped. An offset of 188 or more means no payload, so no table is parsed.
        if (adaptation is 2 or 3)
        {
            payloadOffset += 1 + p[4];
        }
        if (pid == 0 && payloadStart && payloadOffset < PacketSize)
        {
            ParsePat(p, payloadOffset);
        }
        else if (_pmtPid == pid && payloadStart && payloadOffset < PacketSize)
        {
            ParsePmt(p, payloadOffset);
        }
        var isVideo = _videoPid == pid;
        // A video packet that opens a PES unit closes the previous frame. Non-video packets at
        // that frame's tail, such as repeated tables, move to the new frame so they lead the video
        // that follows them.
        if (isVideo && payloadStart)
        {
            if (_currentHasVideo)
            {
                var trailing = ExtractTrailingNonVideo();
                output.Add(new TsFrame(WithPesLength(_current.ToArray()), _currentKey));
                _current.Clear();
                if (trailing is not null)
                {
                    _current.AddRange(trailing);
                }
            }
            _currentHasVideo = true;
            // The keyframe flag is the random access indicator in the adaptation field flags, read
            // only when that field has at least one byte.
            _currentKey = adaptation is 2 or 3 && p[4] > 0 && (p[5] & 0x40) != 0;
        }
        // Every packet, video or not, joins the current frame.
        _current.AddRange(p.ToArray());
        if (pid == 0 || _pmtPid == pid)
        {
            UpdatePsi(pid, p);
        }
    }

    /// <summary>
    /// Fills in a PES length sent as zero. It sums the payload bytes of the frame's video packets
    /// and changes nothing unless the first one opens a PES unit that begins 00 00 01 with a zero
    /// length. For payloads of 184, 184 and 176 bytes the sum is 544 and 538 is written, in place.
    /// </summary>
    private byte[] WithPesLength(byte[] frame)
    {
        int? dataStart = null;
        var payloadLength = 0;
        for (var i = 0; i + PacketSize <= frame.Length; i += PacketSize)
        {
            var pid = ((frame[i + 1] & 0x1F) << 8) | frame[i + 2];
            if (pid != _videoPid)
            {
                continue;
            }
            var adaptation = (frame[i + 3] >> 4) & 0x03;
            var payloadOffset = i + 4;
            if (adaptation is 2 or 3)
            {
                payloadOffset += 1 + frame[i + 4];
            }
            // Skips reserved control 0, adaptation-only packets and packets with no room left for
            // payload.
            if (adaptation is 0 or 2 || payloadOffset >= i + PacketSize)
            {
                continue;
            }
            if (dataStart is null)
            {
                if ((frame[i + 1] & 0x40) == 0)
                {
                    return frame;
                }
                dataStart = payloadOffset;
            }
            payloadLength += i + PacketSize - payloadOffset;
        }
        if (dataStart is not { } start || start + 6 > frame.Length)
        {
            return frame;
        }
        if (frame[start] != 0 || frame[start + 1] != 0 || frame[start + 2] != 1 ||
            frame[start + 4] != 0 || frame[start + 5] != 0)
        {
            return frame;
        }
        var length = payloadLength - 6;
        // A length the 16-bit field cannot hold stays zero.
        if (length <= 0 || length > ushort.MaxValue)
        {
            return frame;
        }
        frame[start + 4] = (byte)(length >> 8);
        frame[start + 5] = (byte)(length & 0xFF);
        return frame;
    }

    /// <summary>
    /// Keeps the latest PAT and PMT packets; once both have been seen, LatestPsi is their
    /// concatenation, PAT first.
    /// </summary>
    private void UpdatePsi(int pid, ReadOnlySpan<byte> p)
    {
        if (pid == 0)
        {
            _patPacket = p.ToArray();
        }
        else
        {
            _pmtPacket = p.ToArray();
        }
        if (_patPacket is not null && _pmtPacket is not null)
        {
            _psi = _patPacket.Concat(_pmtPacket).ToArray();
        }
    }

    /// <summary>
    /// Removes and returns the run of non-video packets at the end of _current, or null when the
    /// last packet is video.
    /// </summary>
    private byte[]? ExtractTrailingNonVideo()
    {
        var count = _current.Count / PacketSize;
        var trailing = 0;
        for (var i = count - 1; i >= 0; i--)
        {
            var pid = ((_current[i * PacketSize + 1] & 0x1F) << 8) | _current[i * PacketSize + 2];
            if (pid == _videoPid)
            {
                break;
            }
            trailing++;
        }
        if (trailing == 0)
        {
            return null;
        }
        var offset = (count - trailing) * PacketSize;
        var rest = _current.GetRange(offset, trailing * PacketSize).ToArray();
        _current.RemoveRange(offset, trailing * PacketSize);
        return rest;
    }

    /// <summary>
    /// The pointer field at start gives the section offset. Entries begin 8 bytes in, and the last
    /// 4 section bytes, the CRC, are excluded: a pointer of 0 at offset 4 puts the section at 5,
    /// and a section length of 13 ends entries at 17, leaving one entry at 13. Program 0 is
    /// skipped, and the first other program gives the PMT PID.
    /// </summary>
    private void ParsePat(ReadOnlySpan<byte> p, int start)
    {
        var section = start + 1 + p[start];
        if (section + 12 > PacketSize || p[section] != 0x00)
        {
            return;
        }
        var sectionLength = ((p[section + 1] & 0x0F) << 8) | p[section + 2];
        var programEnd = Math.Min(section + 3 + sectionLength - 4, PacketSize);
        for (var i = section + 8; i + 4 <= programEnd; i += 4)
        {
            var programNumber = (p[i] << 8) | p[i + 1];
            if (programNumber == 0)
            {
                continue;
            }
            _pmtPid = ((p[i + 2] & 0x1F) << 8) | p[i + 3];
            return;
        }
    }

    /// <summary>
    /// Skips the program info descriptors, then walks the stream entries, each 5 bytes plus its own
    /// descriptors, and takes the first one of stream type 0x1B (H.264) as the video PID.
    /// </summary>
    private void ParsePmt(ReadOnlySpan<byte> p, int start)
    {
        var section = start + 1 + p[start];
        if (section + 12 > PacketSize || p[section] != 0x02)
        {
            return;
        }
        var sectionLength = ((p[section + 1] & 0x0F) << 8) | p[section + 2];
        var info = ((p[section + 10] & 0x0F) << 8) | p[section + 11];
        var end = Math.Min(section + 3 + sectionLength - 4, PacketSize);
        var i = section + 12 + info;
        while (i + 5 <= end)
        {
            var type = p[i];
            var esPid = ((p[i + 1] & 0x1F) << 8) | p[i + 2];
            var esInfo = ((p[i + 3] & 0x0F) << 8) | p[i + 4];
            if (type == 0x1B)
            {
                _videoPid = esPid;
                return;
            }
            i += 5 + esInfo;
        }
    }
}
