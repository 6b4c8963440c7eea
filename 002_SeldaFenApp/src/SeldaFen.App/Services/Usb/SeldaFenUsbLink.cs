using LibUsbDotNet;
using LibUsbDotNet.Main;

namespace SeldaFen.App.Services.Usb;

/// <summary>
/// Link USB với WinUSB (driver gắn cho interface 0).
/// Mỗi lệnh là một khung MQ gửi qua Bulk OUT; phản hồi nhận qua Bulk IN.
/// Khung LED liên tục gửi theo chunk qua transfer async (xem <see cref="StreamFrame"/>).
/// </summary>
public sealed class SeldaFenUsbLink : IDisposable, ILedTransport
{
    public const byte MagicM = 0x4D, MagicQ = 0x51; // "MQ"
    public const int HeaderLen = 8; // 2 magic + 1 cmd + 1 flags + 4 len(LE)
    /// <summary>
    /// Applies to both directions. The largest frame is 8 + 512 = 520 bytes.
    /// </summary>
    public const int MaxPayload = 512;
    /// <summary>
    /// Receive reads the header in pieces of at most this size.
    /// </summary>
    public const int PacketSize = 64;
    public const byte FlagResponse = 0x01, FlagError = 0x02;

    public const byte CmdPing = 0x01, CmdInfo = 0x02, CmdEcho = 0x10, CmdData = 0x20,
        CmdStream = 0x30, CmdStreamCfg = 0x31, CmdStreamStop = 0x32, CmdFlashInfo = 0x40, CmdFlashErase = 0x41,
        CmdFlashWrite = 0x42, CmdFlashRead = 0x43, CmdSdInfo = 0x44, CmdHdrInfo = 0x45,
        CmdHdrErase = 0x46, CmdHdrWrite = 0x47, CmdHdrRead = 0x48, CmdLevels = 0x60,
        CmdEnterBoot = 0x50, CmdFwRun = 0x54;
    /// <summary>
    /// Must be a power of two, because FlashFirmware rounds up with a bit mask.
    /// </summary>
    public const int FlashWriteChunk = 256;
    /// <summary>Vùng firmware APP trong flash mạch.</summary>
    public const uint AppRunBase = 0x4000, AppFlashEnd = 0xA000; // Mini: 16 KB .. 40 KB
    public const uint M5AppRunBase = 0x6000, M5AppFlashEnd = 0xC800; // M5: 24 KB .. 50 KB
    /// <summary>Firmware APP có mã hoá: byte thứ i XOR (FwEncKeyA + FwEncKeyB × i).</summary>
    public const bool FwEncrypted = true;
    /// <summary>
    /// The keystream byte is (A + B × i) truncated to 8 bits. For example, i = 0 gives 0x5A, i = 1
    /// gives 0xF7 and i = 2 gives 0x94. It repeats every 256 bytes.
    /// </summary>
    public const byte FwEncKeyA = 0x5A, FwEncKeyB = 0x9D;
    public const uint FwHwIdMagic = 0x49445748;
    public const int HwCodeMaxLen = 31;
    public const int StreamHeaderLen = 11; // 2 seq + 4 offset + 4 total + 1 flags
    public const byte StreamFlagLast = 0x01;
    /// <summary>
    /// 8 + 11 + 480 = 499 bytes per packet, which stays within MaxPayload.
    /// </summary>
    public const int StreamChunkBytes = 480;
    /// <summary>
    /// This is both the in-flight limit and the number of buffer slots. A slot is reused only after
    /// the transfer submitted 8 packets earlier on it has been waited for.
    /// </summary>
    public const int StreamOutstanding = 8;

    /// <summary>Đọc mã HW nhúng sẵn trong file .bin của APP ("HWDI" + len + chuỗi ASCII).
    /// Trả về null nếu không tìm thấy hoặc "" nếu có khối nhưng độ dài không hợp lệ.</summary>
    public static string? ExtractFirmwareHwCode(byte[]? appBin)
    {
        // At least 5 bytes are needed for the 4 marker bytes plus the length byte.
        if (appBin == null || appBin.Length < 5) return null;
        // File đã mã hoá: giải mã bản sao trước khi tìm khối mã HW.
        var buf = new byte[appBin.Length];
        // The keystream index is the absolute file offset. appBin itself is left unchanged.
        for (int i = 0; i < appBin.Length; i++) buf[i] = (byte)(appBin[i] ^ (byte)(FwEncKeyA + FwEncKeyB * i));
        byte m0 = (byte)'H', m1 = (byte)'W', m2 = (byte)'D', m3 = (byte)'I';
        // The first marker found decides the result. A bad length returns "" without searching
        // further.
        for (int i = 0; i + 5 <= buf.Length; i++)
        {
            if (buf[i] != m0 || buf[i + 1] != m1 || buf[i + 2] != m2 || buf[i + 3] != m3) continue;
            int n = buf[i + 4];
            if (n > 0 && n <= HwCodeMaxLen && i + 5 + n <= buf.Length)
                return System.Text.Encoding.ASCII.GetString(buf, i + 5, n);
            return ""; // tìm thấy block nhưng không có mã
        }
        return null;
    }
    private UsbDevice? _device;
    private IUsbDevice? _usb;
    private UsbEndpointWriter? _writer;
    private UsbEndpointReader? _reader;
    private byte[][]? _sendBufs;
    private readonly Queue<(UsbTransfer Transfer, int Size)> _submitQueue = new();

    public bool IsOpen => _device?.IsOpen == true;

    /// <summary>Mở link: mở target theo VID/PID rồi tìm endpoint writer (OUT) / reader (IN).</summary>
    public void Open(int vid, int pid, byte outEndpoint = SeldaFenUsbDefaults.OutEndpoint, byte inEndpoint = SeldaFenUsbDefaults.InEndpoint)
    {
        // Releases any previously opened device before opening again.
        Close();
        try
        {
            _device = OpenTargetWithRetry(vid, pid, 2000) ?? throw new UsbLinkException(
                "Không tìm thấy thiết bị USB. Kiểm tra: (1) MCU đã cắm cáp USB" +
                "(2) đã nhận driver WinUSB (Device Manager hiện 'WinUSB'); nếu Windows cache hỏng GUID, chạy fix_m5c8_winusb_cache.ps1 rồi cắm lại.");
            // IUsbDevice (WinUSB) cần SetConfiguration trước khi mở endpoint.
            _usb = _device as IUsbDevice;
            if (_usb != null)
            {
                // WinUSB needs configuration 1 set and interface 0 claimed before the endpoints
                // will work.
                _usb.SetConfiguration(1);
                _usb.ClaimInterface(0);
            }
            _writer = _device.OpenEndpointWriter((WriteEndpointID)outEndpoint);
            _reader = _device.OpenEndpointReader((ReadEndpointID)inEndpoint);
        }
        catch (UsbLinkException)
        {
            // Closing releases a half-opened device. Our own exceptions pass through unchanged,
            // anything else gets wrapped.
            Close();
            throw;
        }
        catch (Exception ex)
        {
            Close();
            throw new UsbLinkException("Không mở được thiết bị USB: " + ex.Message, ex);
        }
    }

    /// <summary>Chờ thiết bị xuất hiện tối đa <paramref name="timeoutMs"/> ms, thử mở lại mỗi 150 ms.</summary>
    private static UsbDevice? OpenTargetWithRetry(int vid, int pid, int timeoutMs)
    {
        var finder = new UsbDeviceFinder(vid, pid);
        // elapsed counts only the sleeps. With 2000 ms that is 15 attempts, at 0, 150, … 2100.
        for (int elapsed = 0; ; elapsed += 150)
        {
            var dev = UsbDevice.OpenUsbDevice(finder);
            if (dev != null)
                return dev;
            if (elapsed >= timeoutMs)
                return null;
            Thread.Sleep(150);
        }
    }

    /// <summary>Gửi một lệnh (khung MQ).</summary>
    public void Send(byte cmd, ReadOnlySpan<byte> payload, byte flags = 0, int timeoutMs = 2000)
    {
        if (_writer == null) throw new UsbLinkException("Link chưa mở.");
        // An oversized payload is rejected before anything reaches the bus.
        if (payload.Length > MaxPayload)
            throw new UsbLinkException($"Payload {payload.Length} byte vượt giới hạn {MaxPayload}.");

        // Nguyên một khung (8 + payload byte) gửi MỘT LẦN trong một transfer.
        int total = HeaderLen + payload.Length;
        // Header and payload go out in one transfer of at most 520 bytes. A short write is treated
        // as an error.
        byte[] packet = new byte[total];
        packet[0] = MagicM;
        packet[1] = MagicQ;
        packet[2] = cmd;
        packet[3] = flags;
        // BitConverter uses host byte order. The length field is little-endian, so this relies on
        // a little-endian host.
        BitConverter.TryWriteBytes(packet.AsSpan(4, 4), (uint)payload.Length);
        payload.CopyTo(packet.AsSpan(HeaderLen));
        var ec = _writer.Write(packet, timeoutMs, out int transferred);
        if (ec != ErrorCode.Success || transferred != total)
            throw new UsbLinkException($"Gửi USB lỗi: {ec} (đã gửi {transferred}/{total} byte).");
    }

    /// <summary>Nhận một khung phản hồi qua Bulk IN.</summary>
    public MqMessage Receive(int timeoutMs = 2000)
    {
        if (_reader == null) throw new UsbLinkException("Link chưa mở.");
        // Big enough for the largest frame, 8 + 512 bytes.
        var buf = new byte[HeaderLen + MaxPayload];
        int pos = 0;
        // Đọc tích lũy đến khi đủ header.
        pos += Read(buf, pos, Math.Min(PacketSize, buf.Length), timeoutMs);
        while (pos < HeaderLen)
            pos += Read(buf, pos, Math.Min(PacketSize, buf.Length - pos), timeoutMs);

        if (buf[0] != MagicM || buf[1] != MagicQ)
            throw new UsbLinkException("Khung dữ liệu nhận về không hợp lệ (sai magic 'MQ').");
        uint length = BitConverter.ToUInt32(buf, 4);
        // Checked before the length is used to size the payload read.
        if (length > MaxPayload)
            throw new UsbLinkException($"Độ dài payload không hợp lệ: {length}.");

        int total = HeaderLen + (int)length;
        while (pos < total)
            pos += Read(buf, pos, total - pos, timeoutMs);

        var payload = new byte[length];
        Array.Copy(buf, HeaderLen, payload, 0, (int)length);
        return new MqMessage(buf[2], buf[3], payload);
    }

    /// <summary>Transaction chuẩn: gửi lệnh rồi nhận <b>một</b> phản hồi; phản hồi báo lỗi thì ném ngoại lệ.</summary>
    public MqMessage Transact(byte cmd, ReadOnlySpan<byte> payload, int timeoutMs = 2000)
    {
        Send(cmd, payload, timeoutMs: timeoutMs);
        var rsp = Receive(timeoutMs);
        // Only the error flag is checked here. The reply's Cmd is checked only where callers test
        // it, as Ping does.
        if (rsp.IsError) throw new UsbLinkException($"Thiết bị báo lỗi cho lệnh 0x{cmd:X2}.");
        return rsp;
    }

    public bool Ping(int timeoutMs = 2000)
    {
        var data = System.Text.Encoding.ASCII.GetBytes("SeldaFen-ping");
        var rsp = Transact(CmdPing, data, timeoutMs);
        // Returns true only if the device echoes the exact same bytes under the same command.
        return rsp.Cmd == CmdPing && rsp.Payload.AsSpan().SequenceEqual(data);
    }

    public DeviceInfo GetInfo(int timeoutMs = 2000)
    {
        var rsp = Transact(CmdInfo, ReadOnlySpan<byte>.Empty, timeoutMs);
        var p = rsp.Payload;
        if (p.Length < 8)
            throw new UsbLinkException("INFO trả về thiếu dữ liệu.");
        ushort version = BitConverter.ToUInt16(p, 0), vid = BitConverter.ToUInt16(p, 2),
               pid = BitConverter.ToUInt16(p, 4), maxPacket = BitConverter.ToUInt16(p, 6);
        // Optional fields fall back to 0 when the firmware sends a shorter reply.
        int ports = p.Length >= 9 ? p[8] : 0;
        int maxLedPerPort = p.Length >= 11 ? BitConverter.ToUInt16(p, 9) : 0;
        byte mode = p.Length >= 12 ? p[11] : (byte)0;
        int fwMajor = 0, fwMinor = 0;
        uint fwDate = 0, fwBuild = 0;
        string name, hwCode = "";
        bool supportsUsbData = true; // Firmware không gửi cờ tính năng: mặc định nạp dữ liệu qua USB được
        bool supportsLevels = false, supportsMcuHeader = false;
        // The tag byte at [12] selects the layout. For 0xA7: [13] major, [14] minor, [15..18]
        // build, [19..22] date, [23] feature flags, then the HW code length, the HW code, and
        // finally the name.
        if (p.Length >= 19 && (p[12] == 0xA5 || p[12] == 0xA6 || p[12] == 0xA7))
        {
            fwMajor = p[13];
            fwMinor = p[14];
            fwBuild = BitConverter.ToUInt32(p, 15);
            int pos = 19;
            // Thẻ 0xA6/0xA7: thêm ngày firmware (4 byte tại [19..22]).
            if (p[12] == 0xA6 || p[12] == 0xA7)
            {
                if (p.Length >= 23)
                {
                    fwDate = BitConverter.ToUInt32(p, 19);
                    pos = 23;
                }
            }
            // Thẻ 0xA7: thêm byte cờ tính năng 0x01 (dữ liệu qua USB) | 0x02 (độ sáng/tốc độ) | 0x04 (header trong MCU).
            if (p[12] == 0xA7 && p.Length > pos)
            {
                supportsUsbData = (p[pos] & 0x01) != 0;
                supportsLevels = (p[pos] & 0x02) != 0;
                supportsMcuHeader = (p[pos] & 0x04) != 0;
                pos += 1;
            }
            int hwCodeLen = p.Length > pos ? p[pos] : 0;
            pos += 1;
            // If the code is cut short, hwCode stays "", but the name offset still skips
            // hwCodeLen.
            if (hwCodeLen > 0 && p.Length >= pos + hwCodeLen)
                hwCode = System.Text.Encoding.ASCII.GetString(p, pos, hwCodeLen);
            int nameOff = pos + hwCodeLen;
            name = p.Length > nameOff ? System.Text.Encoding.ASCII.GetString(p, nameOff, p.Length - nameOff) : "";
        }
        else
        {
            // Older layout: the name starts at [12], or at [8] when the reply has only 9 to 12
            // bytes.
            name = p.Length > 12
                ? System.Text.Encoding.ASCII.GetString(p, 12, p.Length - 12)
                : p.Length > 8 ? System.Text.Encoding.ASCII.GetString(p, 8, p.Length - 8) : "";
        }
        return new DeviceInfo(version, vid, pid, maxPacket,
            ports, maxLedPerPort, name, mode, fwMajor, fwMinor, fwBuild, hwCode, fwDate, supportsUsbData, supportsLevels, supportsMcuHeader);
    }

    /// <summary>Gửi dữ liệu màn hình đã đóng sẵn để mạch ghi ra dải.</summary>
    /// <returns>Số LED mạch báo đã ghi (0 nếu phản hồi thiếu dữ liệu).</returns>
    public int SendData(ReadOnlySpan<byte> data, int timeoutMs = 2000)
    {
        var rsp = Transact(CmdData, data, timeoutMs);
        return rsp.Payload.Length >= 4 ? BitConverter.ToInt32(rsp.Payload, 0) : 0;
    }

    /// <summary>Đồng bộ cấu hình dải LED: pixelCounts[i] = số LED của dải i.</summary>
    public void SendStreamConfig(IReadOnlyList<int> pixelCounts, int timeoutMs = 2000)
    {
        // One count byte, then 2 little-endian bytes per port. Example: 300 LEDs is written as
        // 0x2C 0x01.
        var payload = new byte[1 + pixelCounts.Count * 2];
        payload[0] = (byte)pixelCounts.Count;
        for (int i = 0; i < pixelCounts.Count; i++)
        {
            var v = (ushort)Math.Clamp(pixelCounts[i], 0, ushort.MaxValue);
            payload[1 + i * 2] = (byte)v;
            payload[2 + i * 2] = (byte)(v >> 8);
        }
        Transact(CmdStreamCfg, payload, timeoutMs);
    }

    public void SendStreamStop(int timeoutMs = 2000)
        => Transact(CmdStreamStop, ReadOnlySpan<byte>.Empty, timeoutMs);

    /// <summary>Gửi một khung LED theo chunk (tối đa <see cref="StreamChunkBytes"/> byte/chunk) qua
    /// transfer async; giữ tối đa <see cref="StreamOutstanding"/> transfer đang bay và chờ hết trước
    /// khi trả về. Lỗi -> huỷ các transfer đang bay rồi ném lại ngoại lệ.</summary>
    public void StreamFrame(ushort seq, byte[] frame, int timeoutMs = 2000)
    {
        if (_writer == null) throw new UsbLinkException("Link chưa mở.");
        int total = frame.Length;
        int packetData = HeaderLen + StreamHeaderLen + StreamChunkBytes;
        // Allocated once and reused for every later frame.
        var pool = _sendBufs ?? (_sendBufs = AllocateSlots(packetData));
        try
        {
            int offset = 0, slot = 0;
            while (offset < total)
            {
                // Đủ số transfer đang bay: chờ transfer cũ nhất xong để dùng lại slot.
                if (_submitQueue.Count >= StreamOutstanding) DrainOneSubmit();
                int chunk = Math.Min(StreamChunkBytes, total - offset);
                bool last = offset + chunk >= total;
                var pkt = pool[slot];
                int packetLen = StreamHeaderLen + chunk;
                pkt[0] = MagicM;
                pkt[1] = MagicQ;
                pkt[2] = CmdStream;
                pkt[3] = 0;
                // The length counts stream header plus chunk, for example 11 + 480 = 491. The last
                // chunk is usually shorter.
                BitConverter.TryWriteBytes(pkt.AsSpan(4, 4), (uint)packetLen);
                int po = HeaderLen;
                // seq is sent little-endian and wraps after 65535.
                pkt[po] = (byte)seq;
                pkt[po + 1] = (byte)(seq >> 8);
                BitConverter.TryWriteBytes(pkt.AsSpan(po + 2, 4), (uint)offset);
                BitConverter.TryWriteBytes(pkt.AsSpan(po + 6, 4), (uint)total);
                // Example: a 4500-byte frame goes out as 9 chunks of 480 and one of 180, and only
                // the 10th carries Last. A zero-length frame sends nothing.
                pkt[po + 10] = (byte)(last ? StreamFlagLast : 0);
                Array.Copy(frame, offset, pkt, po + StreamHeaderLen, chunk);
                int sz = HeaderLen + packetLen;
                var ec = _writer.SubmitAsyncTransfer(pkt, 0, sz, timeoutMs, out var tr);
                if (ec != ErrorCode.Success)
                {
                    tr?.Dispose();
                    throw new UsbLinkException($"Gửi USB lỗi (submit): {ec}.");
                }
                _submitQueue.Enqueue((tr!, sz));
                slot = (slot + 1) % StreamOutstanding;
                offset += chunk;
            }
            while (_submitQueue.Count > 0) DrainOneSubmit(); // chờ hết — slot giải phóng an toàn
        }
        catch
        {
            // Empties the queue on any failure, so the next frame starts at slot 0 with nothing
            // still in flight.
            AbortSubmits();
            throw;
        }
    }

    private static byte[][] AllocateSlots(int size)
    {
        var slots = new byte[StreamOutstanding][];
        for (int i = 0; i < slots.Length; i++)
            slots[i] = new byte[size];
        return slots;
    }

    /// <summary>Chờ transfer cũ nhất trong hàng đợi hoàn tất và kiểm tra đã gửi đủ byte.</summary>
    private void DrainOneSubmit()
    {
        // Dequeued before the wait, so a failed transfer is not cancelled again by AbortSubmits.
        var (tr, size) = _submitQueue.Dequeue();
        ErrorCode ec;
        int sent;
        using (tr)
        {
            ec = tr.Wait(out sent);
        }
        if (ec != ErrorCode.Success || sent != size)
            throw new UsbLinkException($"Gửi USB lỗi (wait): {ec} (đã gửi {sent}/{size} byte).");
    }

    /// <summary>Huỷ và giải phóng mọi transfer đang bay, bỏ qua lỗi.</summary>
    private void AbortSubmits()
    {
        while (_submitQueue.Count > 0)
        {
            var tr = _submitQueue.Dequeue().Transfer;
            try { tr.Cancel(); } catch { /* đã xong */ }
            try { tr.Dispose(); } catch { /* đã giải phóng */ }
        }
    }

    // ===================== Flash ngoài (SPI) =====================

    public FlashInfo FlashGetInfo(int timeoutMs = 2000)
    {
        var rsp = Transact(CmdFlashInfo, ReadOnlySpan<byte>.Empty, timeoutMs);
        var p = rsp.Payload;
        if (p.Length < 13)
            throw new UsbLinkException("Không đọc được thông tin chip nhớ (chưa gắn flash?).");
        // The JEDEC bytes are taken high byte first. The sizes that follow are little-endian.
        int jedec = (p[0] << 16) | (p[1] << 8) | p[2];
        uint sizeBytes = BitConverter.ToUInt32(p, 3);
        int pageSize = BitConverter.ToUInt16(p, 7);
        int sectorSize = (int)BitConverter.ToUInt32(p, 9);
        // Older firmware leaves this out. 0 then makes FlashFirmware use AppRunBase.
        uint appBase = p.Length >= 17 ? BitConverter.ToUInt32(p, 13) : 0;
        return new FlashInfo((uint)jedec, sizeBytes, pageSize, sectorSize, appBase);
    }

    // ===================== Thẻ SD =====================

    public SdCardInfo SdGetInfo(int timeoutMs = 2000)
    {
        var rsp = Transact(CmdSdInfo, ReadOnlySpan<byte>.Empty, timeoutMs);
        var p = rsp.Payload;
        // 2 status bytes + 16 CID bytes + 16 CSD bytes.
        if (p.Length < 34)
            throw new UsbLinkException("Không đọc được thông tin thẻ SD.");
        bool present = p[0] != 0, sdhc = p[1] != 0;
        var cid = new byte[16];
        Array.Copy(p, 2, cid, 0, 16);
        var csd = new byte[16];
        Array.Copy(p, 18, csd, 0, 16);

        // CID: MID · OID · PNM (5) · PRV · PSN (4) · MDT(yM,yL)
        byte mfr = cid[0];
        string oem = Ascii(cid, 1, 2);
        string product = Ascii(cid, 3, 5);
        // Example: 0x23 gives "2.3".
        string rev = $"{cid[8] >> 4}.{cid[8] & 0x0F}";
        uint serial = ((uint)cid[9] << 24) | ((uint)cid[10] << 16) | ((uint)cid[11] << 8) | cid[12];
        int mfgCode = ((cid[13] & 0x0F) << 8) | cid[14];
        // Example: mfgCode 0x175 gives year 2023 and month 5. An absent card reports year 0.
        int mfgYear = present ? 2000 + (mfgCode >> 4) : 0;
        int mfgMonth = mfgCode & 0x0F;

        // CSD: TRAN_SPEED = byte 3, CCC = 12 bit từ byte 4-5, READ_BL_LEN = byte 5 [3:0].
        int csdVer = (csd[0] >> 6) & 0x03;
        int tranSpeed = csd[3];
        int ccc = (csd[4] << 4) | (csd[5] >> 4);
        int blLen = csd[5] & 0x0F;

        ulong capacity;
        if (csdVer == 0) // v1/v1.1: C_SIZE 12b, C_SIZE_MULT 3b, READ_BL_LEN 4b
        {
            int cSize = ((csd[6] & 0x03) << 10) | (csd[7] << 2) | (csd[8] >> 6);
            int cMult = ((csd[9] & 0x03) << 1) | (csd[10] >> 7);
            // Example: cSize 4095, cMult 7 and blLen 9 give 4096 × 512 × 512 = 1 GiB.
            capacity = (ulong)(cSize + 1) * (1ul << (cMult + 2)) * (1ul << blLen);
        }
        else // v2 (SDHC/SDXC): C_SIZE 22b, dung lượng = 512 KB × (C_SIZE+1)
        {
            int cSize = ((csd[7] & 0x3F) << 16) | (csd[8] << 8) | csd[9];
            // Every non-zero version goes here. Example: cSize 1023 gives 1024 × 512 KiB = 512
            // MiB.
            capacity = (ulong)(cSize + 1) * 512ul * 1024ul;
        }
        return new SdCardInfo(present, sdhc, mfr, oem, product, rev, serial, mfgYear,
            mfgMonth, capacity, DecodeTranSpeed(tranSpeed), ccc);
    }

    private static string Ascii(byte[] b, int off, int len)
    {
        var c = new char[len];
        // Non-printable bytes become spaces before the trim.
        for (int i = 0; i < len; i++) { var v = b[off + i]; c[i] = v < 0x20 || v >= 0x7F ? ' ' : (char)v; }
        return new string(c).Trim();
    }

    /// <summary>Tốc độ tối đa CSD TRAN_SPEED (MHz): đơn vị [2:0] × hệ số [6:3].</summary>
    private static double DecodeTranSpeed(int v)
    {
        double[] unit = { 0.1, 1, 10, 100, 0, 0, 0, 0 };
        double[] val = { 0, 1.0, 1.2, 1.3, 1.5, 2.0, 2.5, 3.0, 3.5, 4.0, 4.5, 5.0, 5.5, 6.0, 7.0, 8.0 };
        // Example: 0x32 gives 10 × 2.5 = 25 MHz. Unit codes 4..7 and factor 0 yield 0.
        return unit[v & 0x07] * val[(v >> 3) & 0x0F];
    }

    public void FlashErase(uint addr, uint len, int timeoutMs = 5000)
    {
        Span<byte> p = stackalloc byte[8];
        BitConverter.TryWriteBytes(p[..4], addr);
        BitConverter.TryWriteBytes(p[4..], len);
        var rsp = Transact(CmdFlashErase, p, timeoutMs);
        // A non-zero first payload byte is a device failure. An empty payload counts as success.
        if (rsp.IsError || rsp.Payload.Length != 0 && rsp.Payload[0] != 0)
            throw new UsbLinkException($"Xoá flash lỗi tại 0x{addr:X}.");
    }

    public void FlashWrite(uint addr, ReadOnlySpan<byte> data, int timeoutMs = 2000)
    {
        // data may be at most 508 bytes, or Send rejects the frame.
        var payload = new byte[4 + data.Length];
        BitConverter.TryWriteBytes(payload.AsSpan(0, 4), addr);
        data.CopyTo(payload.AsSpan(4));
        var rsp = Transact(CmdFlashWrite, payload, timeoutMs);
        if (rsp.IsError || rsp.Payload.Length != 0 && rsp.Payload[0] != 0)
            throw new UsbLinkException($"Ghi flash lỗi tại 0x{addr:X}.");
    }

    public byte[] FlashRead(uint addr, int len, int timeoutMs = 2000)
    {
        Span<byte> p = stackalloc byte[6];
        BitConverter.TryWriteBytes(p[..4], addr);
        // The reply must fit in MaxPayload, so len above 512 cannot be returned in one frame.
        BitConverter.TryWriteBytes(p[4..], (ushort)len);
        return Transact(CmdFlashRead, p, timeoutMs).Payload;
    }

    // ===================== Vùng header trong flash MCU =====================

    public McuHeaderInfo HdrGetInfo(int timeoutMs = 2000)
    {
        var p = Transact(CmdHdrInfo, ReadOnlySpan<byte>.Empty, timeoutMs).Payload;
        if (p.Length < 7)
            throw new UsbLinkException("Mạch không trả thông tin vùng header trong flash MCU.");
        return new McuHeaderInfo(p[0], BitConverter.ToUInt32(p, 1), BitConverter.ToUInt16(p, 5));
    }

    public void HdrErase(uint len, int timeoutMs = 5000)
    {
        Span<byte> p = stackalloc byte[4];
        BitConverter.TryWriteBytes(p, len);
        var rsp = Transact(CmdHdrErase, p, timeoutMs);
        if (rsp.IsError || rsp.Payload.Length != 0 && rsp.Payload[0] != 0)
            throw new UsbLinkException("Xoá vùng header trong flash MCU lỗi.");
    }

    public void HdrWrite(uint offset, ReadOnlySpan<byte> data, int timeoutMs = 2000)
    {
        var payload = new byte[4 + data.Length];
        BitConverter.TryWriteBytes(payload.AsSpan(0, 4), offset);
        data.CopyTo(payload.AsSpan(4));
        var rsp = Transact(CmdHdrWrite, payload, timeoutMs);
        if (rsp.IsError || rsp.Payload.Length != 0 && rsp.Payload[0] != 0)
            throw new UsbLinkException($"Ghi header vào flash MCU lỗi tại offset 0x{offset:X}.");
    }

    public byte[] HdrRead(uint offset, int len, int timeoutMs = 2000)
    {
        Span<byte> p = stackalloc byte[6];
        BitConverter.TryWriteBytes(p[..4], offset);
        BitConverter.TryWriteBytes(p[4..], (ushort)len);
        return Transact(CmdHdrRead, p, timeoutMs).Payload;
    }

    /// <summary>Độ sáng/tốc độ thiết bị đang giữ.</summary>
    public BoardLevels GetLevels(int timeoutMs = 2000) => ParseLevels(Transact(CmdLevels, ReadOnlySpan<byte>.Empty, timeoutMs));

    /// <summary>Đặt độ sáng và/hoặc tốc độ (null = giữ nguyên); trả về giá trị mạch đang giữ.</summary>
    public BoardLevels SetLevels(byte? brightness, byte? speed, int timeoutMs = 2000)
    {
        Span<byte> p = stackalloc byte[3];
        // Bit 0 marks brightness as set and bit 1 marks speed. An unset value is sent as 0.
        p[0] = (byte)((brightness.HasValue ? 1 : 0) | (speed.HasValue ? 2 : 0));
        p[1] = brightness ?? 0;
        p[2] = speed ?? 0;
        return ParseLevels(Transact(CmdLevels, p, timeoutMs));
    }

    private static BoardLevels ParseLevels(MqMessage rsp)
    {
        var p = rsp.Payload;
        if (p.Length < 6)
            throw new UsbLinkException("Mạch trả về độ sáng/tốc độ không hợp lệ.");
        return new BoardLevels(p[2], p[3], (p[1] & 1) != 0, (p[1] & 2) != 0, p[4], p[5]);
    }

    /// <summary>Đưa mạch vào bootloader; mạch ngắt USB nên lỗi khi chờ phản hồi được bỏ qua.</summary>
    public void EnterBootloader(int timeoutMs = 2000)
    {
        try { Transact(CmdEnterBoot, ReadOnlySpan<byte>.Empty, timeoutMs); }
        catch (UsbLinkException) { /* thiết bị ngắt kết nối là chuyện dự kiến */ }
    }

    /// <summary>Yêu cầu mạch chạy firmware APP.</summary>
    public void RunApp(int timeoutMs = 2000)
    {
        try { Transact(CmdFwRun, ReadOnlySpan<byte>.Empty, timeoutMs); }
        catch (UsbLinkException) { /* thiết bị ngắt kết nối là chuyện dự kiến */ }
    }

    /// <summary>Ghi firmware APP vào flash mạch theo từng chunk rồi đọc lại để kiểm tra
    /// (dữ liệu đọc lại so với dữ liệu đã mã hoá).</summary>
    public void FlashFirmware(byte[] appBin, Action<int>? progress = null)
    {
        if (appBin is null || appBin.Length == 0)
            throw new UsbLinkException("Firmware rỗng.");

        // Vùng APP và giới hạn flash lấy từ mạch; mạch M5 bị chặn tại M5AppFlashEnd.
        var info = FlashGetInfo();
        uint appBase = info.AppBase != 0 ? info.AppBase : AppRunBase;
        // The end is base plus reported size. Boards at M5AppRunBase are additionally capped at
        // M5AppFlashEnd.
        uint flashEnd = info.SizeBytes != 0 ? appBase + info.SizeBytes : AppFlashEnd;
        if (appBase == M5AppRunBase)
            flashEnd = Math.Min(flashEnd, M5AppFlashEnd);

        // Rounds up to a multiple of 256. Example: 1000 becomes 1024, and 1024 stays 1024.
        int padded = (appBin.Length + FlashWriteChunk - 1) & ~(FlashWriteChunk - 1);
        // Computed in ulong so the addition cannot wrap.
        if ((ulong)appBase + (ulong)padded > (ulong)flashEnd)
            throw new UsbLinkException(
                $"Firmware {padded / 1024} KB vượt vùng app {(flashEnd - appBase) / 1024u} KB.");

        // Xoá toàn bộ vùng cần ghi một lần.
        FlashErase(appBase, (uint)padded, 8000);

        var chunk = new byte[FlashWriteChunk];
        for (int offset = 0; offset < padded; offset += FlashWriteChunk)
        {
            // Padding past the end of the file is written as 0xFF.
            Array.Fill(chunk, (byte)0xFF);
            int count = Math.Min(FlashWriteChunk, appBin.Length - offset);
            if (count > 0) Array.Copy(appBin, offset, chunk, 0, count);
            uint addr = appBase + (uint)offset;
            FlashWrite(addr, chunk);

            var check = FlashRead(addr, FlashWriteChunk);
            if (check.Length < FlashWriteChunk)
                throw new UsbLinkException($"Kiểm tra firmware: đọc lại thiếu dữ liệu tại 0x{addr:X} " +
                                           $"({check.Length}/{FlashWriteChunk} byte).");
            for (int i = 0; i < FlashWriteChunk; i++)
            {
                // So sánh mỗi byte với (byte gốc XOR keystream) vì APP được mã hoá.
                byte cmp = chunk[i];
                // The keystream index is the offset from the start of the APP. The 0xFF padding is
                // compared with the same XOR.
                if (FwEncrypted) cmp ^= (byte)(FwEncKeyA + FwEncKeyB * (offset + i));
                if (check[i] != cmp) throw new UsbLinkException(
                    "Kiểm tra firmware lỗi . Hãy kiểm tra lại file FW.");
            }
            // The count includes padding, so the last report can exceed appBin.Length.
            progress?.Invoke(offset + FlashWriteChunk);
        }
    }

    /// <summary>Đọc tối đa <paramref name="length"/> byte từ Bulk IN; trả về số byte nhận được.</summary>
    private int Read(byte[] buf, int offset, int length, int timeoutMs)
    {
        var ec = _reader!.Read(buf, offset, length, timeoutMs, out int got);
        if (ec != ErrorCode.Success)
            throw new UsbLinkException($"Nhận USB lỗi: {ec}.");
        // A successful read with no data is treated as a timeout.
        if (got <= 0)
            throw new UsbLinkException("Thiết bị không trả dữ liệu (timeout).");
        return got;
    }

    public void Close()
    {
        // Huỷ các transfer đang bay trước khi nhả link.
        AbortSubmits();
        // Each step has its own try, so one failure does not skip the rest.
        try { _usb?.ReleaseInterface(0); } catch { /* đã nhả */ }
        try { if (_device?.IsOpen == true) _device.Close(); } catch { /* đã đóng */ }
        _writer = null;
        _reader = null;
        _usb = null;
        _device = null;
    }

    public void Dispose()
    {
        Close();
        // Only Dispose shuts down the USB library. After Close, Open can still be called.
        try { UsbDevice.Exit(); } catch { /* đã thoát */ }
    }
}

/// <summary>Một khung lệnh. <paramref name="Flags"/> = 0 với lệnh; = bit
/// SeldaFenUsbLink.FlagResponse[/SeldaFenUsbLink.FlagError] với phản hồi.</summary>
public readonly record struct MqMessage(byte Cmd, byte Flags, byte[] Payload)
{
    public bool IsResponse => (Flags & SeldaFenUsbLink.FlagResponse) != 0;
    public bool IsError => (Flags & SeldaFenUsbLink.FlagError) != 0;
}
