// Thay thế cho mạch điều khiển LED USB thật (VID 0xCCCC, PID 0xAA55, giao thức "MQ" của SeldaFenUsbLink):
// mạch mô phỏng có trạng thái thật; chỉ xuất hiện trong danh sách thiết bị khi SELDAFEN_SIM_BOARD=1.
using System.Text;

namespace SeldaFen.Stubs;

/// <summary>
/// Mạch mô phỏng: chip nhớ SPI, vùng header và vùng APP trong flash MCU, chế độ bootloader/app,
/// thẻ SD, mức sáng/tốc độ và các khung LED đã nhận. Mỗi lần OUT là một khung MQ; phản hồi
/// (nếu có) là một khung MQ gửi lên Bulk IN.
/// </summary>
public sealed class SimulatedBoard
{
    public const string EnvVar = "SELDAFEN_SIM_BOARD";
    public const uint AppBase = 0x4000, AppSize = 0x6000; // vùng APP 0x4000..0x9FFF (mạch Mini)
    public const int SpiSector = 4096, McuPage = 256;
    private const byte FlagResponse = 0x01, FlagError = 0x02, KeyA = 0x5A, KeyB = 0x9D;

    private static readonly object Gate = new();
    private static SimulatedBoard? _current;
    private static bool _envRead;

    /// <summary>Mạch đang cắm (null = không có). Lần đọc đầu tạo mạch nếu SELDAFEN_SIM_BOARD=1;
    /// test có thể gán mạch mới hoặc null (rút cáp).</summary>
    public static SimulatedBoard? Current
    {
        get
        {
            lock (Gate)
            {
                if (!_envRead && Environment.GetEnvironmentVariable(EnvVar) == "1") _current = new SimulatedBoard();
                _envRead = true;
                return _current;
            }
        }
        set { lock (Gate) { _envRead = true; _current = value; } }
    }

    /// <summary>Mạch đang cắm và không đang khởi động lại.</summary>
    internal static SimulatedBoard? Present => Current is { } b && b.IsAttached(b.Session) ? b : null;

    // ----- Trạng thái -----
    public int Vid { get; set; } = 0xCCCC;
    public int Pid { get; set; } = 0xAA55;
    public ushort BcdDevice { get; set; } = 0x0101;
    public string Name { get; set; } = "SeldaFen Mini";
    public string HwCode { get; set; } = "MQ-MINI3";
    public int Ports { get; set; } = 3;
    public int MaxLedPerPort { get; set; } = 1500;
    public byte FwMajor { get; set; } = 1;
    public byte FwMinor { get; set; } = 4;
    public uint FwBuild { get; set; } = 435;
    public uint FwDate { get; set; } = 20240518;

    public bool Bootloader { get; private set; }
    public uint SpiJedec { get; set; } = 0xEF4017;           // W25Q64
    public byte[] Spi { get; } = Erased(8 << 20);            // chip nhớ SPI 8 MB
    public byte[] Header { get; } = Erased(4096);            // vùng header playlist trong flash MCU
    public byte[] App { get; } = Erased((int)AppSize);       // vùng APP (đã giải mã)
    public byte[]? SdCid { get; set; }                       // null = chưa cắm thẻ
    public byte[]? SdCsd { get; set; }

    public byte Brightness { get; set; } = 255;
    public byte Speed { get; set; } = 128;
    public bool BrightnessFromApp { get; set; }
    public bool SpeedFromApp { get; set; }
    public byte KnobBrightness { get; set; } = 200;
    public byte KnobSpeed { get; set; } = 128;

    /// <summary>Số LED mỗi port theo STREAM_CFG (null = chưa cấu hình / đã STREAM_STOP).</summary>
    public int[]? StreamPorts { get; private set; }
    /// <summary>Các khung LED đã nhận đủ (STREAM, DATA), theo thứ tự.</summary>
    public List<byte[]> Frames { get; } = new();

    /// <summary>Thời gian mạch biến mất khỏi danh sách khi khởi động lại.</summary>
    public int ResetMs { get; set; } = 300;
    internal int Session { get; private set; }
    private int _backAt = Environment.TickCount;
    private readonly object _sync = new();
    private byte[]? _frame;
    private ushort _frameSeq;

    public SimulatedBoard()
    {
        // Firmware xuất xưởng: 4 byte đầu vùng APP khác 0xFF, kèm khối "HWDI" + mã phần cứng.
        App[0] = 0x00; App[1] = 0x20; App[2] = 0x00; App[3] = 0x20;
        var hw = Encoding.ASCII.GetBytes("HWDI\0" + HwCode);
        hw[4] = (byte)HwCode.Length;
        hw.CopyTo(App, 0x100);
        // Thẻ SD 16 GB (SDHC): CID và CSD v2.
        SdCid = [0x03, (byte)'S', (byte)'D', (byte)'S', (byte)'C', (byte)'1', (byte)'6', (byte)'G', 0x80,
                 0x12, 0x34, 0x56, 0x78, 0x01, 0x83, 0x01];
        int cSize = 30386; // (C_SIZE+1) × 512 KB
        SdCsd = [0x40, 0x0E, 0x00, 0x32, 0x5B, 0x59, 0x00, (byte)(cSize >> 16), (byte)(cSize >> 8), (byte)cSize,
                 0x7F, 0x80, 0x0A, 0x40, 0x00, 0x01];
    }

    /// <summary>Vùng APP có firmware (4 byte đầu khác 0xFFFFFFFF), FW_RUN mới chạy được.</summary>
    public bool AppValid => BitConverter.ToUInt32(App, 0) != 0xFFFFFFFF;

    internal bool IsAttached(int session) => session == Session && Environment.TickCount - _backAt >= 0;

    /// <summary>Khởi động lại: ngắt USB, rồi sau <see cref="ResetMs"/> cắm lại ở chế độ mới.</summary>
    private void Reset(bool bootloader)
    {
        Bootloader = bootloader;
        Session++;
        _backAt = Environment.TickCount + ResetMs;
        StreamPorts = null;
        _frame = null;
    }

    /// <summary>Một transfer OUT; trả về khung phản hồi hoặc null (STREAM, dữ liệu không phải khung MQ).</summary>
    internal byte[]? Receive(byte[] buf, int offset, int length)
    {
        if (length < 8 || buf[offset] != 'M' || buf[offset + 1] != 'Q' || BitConverter.ToUInt32(buf, offset + 4) != length - 8)
            return null;
        byte cmd = buf[offset + 2];
        var p = Slice(buf, offset + 8, length - 8);
        lock (_sync)
        {
            if (cmd == 0x30)
            {
                if (!Bootloader) StreamChunk(p);
                return null;
            }
            var rsp = Handle(cmd, p);
            var frame = new byte[8 + (rsp?.Length ?? 0)];
            frame[0] = (byte)'M';
            frame[1] = (byte)'Q';
            frame[2] = cmd;
            frame[3] = (byte)(FlagResponse | (rsp == null ? FlagError : 0));
            PutU32(frame, 4, (uint)(frame.Length - 8));
            rsp?.CopyTo(frame, 8);
            return frame;
        }
    }

    /// <summary>Trả payload phản hồi; null = báo lỗi.</summary>
    private byte[]? Handle(byte cmd, byte[] p)
    {
        byte[] ok = [0];
        // Bootloader chỉ biết PING, INFO, FLASH_* (vùng APP), ENTER_BOOT, FW_RUN.
        if (Bootloader && cmd is not (0x01 or 0x02 or 0x40 or 0x41 or 0x42 or 0x43 or 0x50 or 0x54))
            return null;
        // FLASH_*: chip SPI khi chạy app; vùng APP của MCU (ghi kèm giải mã) khi ở bootloader.
        var (mem, memBase, sector) = Bootloader ? (App, AppBase, McuPage) : (Spi, 0u, SpiSector);
        long addr = p.Length >= 4 ? (long)U32At(p, 0) - memBase : -1; // FLASH_*: vị trí trong mem
        switch (cmd)
        {
            case 0x01: // PING
                return p;
            case 0x02: // INFO
                return Info();
            case 0x20: // DATA: ghi thẳng ra dải
                lock (Frames) Frames.Add(p);
                return U32(p.Length / 3);
            case 0x31: // STREAM_CFG
                if (p.Length < 1 || p.Length != 1 + p[0] * 2 || p[0] > Ports) return null;
                var counts = new int[p[0]];
                for (int i = 0; i < counts.Length; i++)
                    if ((counts[i] = p[1 + i * 2] | p[2 + i * 2] << 8) >= MaxLedPerPort) return null;
                StreamPorts = counts;
                _frame = null;
                return ok;
            case 0x32: // STREAM_STOP
                StreamPorts = null;
                _frame = null;
                return ok;
            case 0x40: // FLASH_INFO
                return Bootloader
                    ? [0, 0, 0, .. U32(AppSize), .. U16(McuPage), .. U32(McuPage), .. U32(AppBase)]
                    : [(byte)(SpiJedec >> 16), (byte)(SpiJedec >> 8), (byte)SpiJedec,
                       .. U32((uint)Spi.Length), .. U16(256), .. U32(SpiSector)];
            case 0x41: // FLASH_ERASE addr, len
                return p.Length == 8 && Erase(mem, addr, U32At(p, 4), sector) ? ok : null;
            case 0x42: // FLASH_WRITE addr + data
            {
                if (addr < 0) return null;
                var data = Slice(p, 4, p.Length - 4);
                if (Bootloader) // APP gửi xuống đã mã hoá: byte thứ k của ảnh XOR (KeyA + KeyB × k)
                    for (int i = 0; i < data.Length; i++) data[i] ^= (byte)(KeyA + KeyB * (int)(addr + i));
                return Program(mem, addr, data) ? ok : null;
            }
            case 0x43: // FLASH_READ addr, len
                return p.Length == 6 ? Read(mem, addr, U16At(p, 4)) : null;
            case 0x44: // SD_INFO
                return SdCid == null || SdCsd == null
                    ? new byte[34]
                    : [1, (byte)(SdCsd[0] >> 6 == 1 ? 1 : 0), .. SdCid, .. SdCsd];
            case 0x45: // HDR_INFO
                return [1, .. U32((uint)Header.Length), .. U16(McuPage)];
            case 0x46: // HDR_ERASE len
                return p.Length == 4 && Erase(Header, 0, U32At(p, 0), McuPage) ? ok : null;
            case 0x47: // HDR_WRITE offset + data
                return p.Length >= 4 && Program(Header, U32At(p, 0), Slice(p, 4, p.Length - 4)) ? ok : null;
            case 0x48: // HDR_READ offset, len
                return p.Length == 6 ? Read(Header, U32At(p, 0), U16At(p, 4)) : null;
            case 0x50: // ENTER_BOOT
                Reset(true);
                return ok;
            case 0x54: // FW_RUN: chỉ chạy được khi vùng APP có firmware
                if (Bootloader) Reset(!AppValid);
                return ok;
            case 0x60: // LEVELS: get (rỗng) / set (mask, độ sáng, tốc độ)
                if (p.Length >= 3)
                {
                    if ((p[0] & 1) != 0) { Brightness = p[1]; BrightnessFromApp = true; }
                    if ((p[0] & 2) != 0) { Speed = p[2]; SpeedFromApp = true; }
                }
                return [0, (byte)((BrightnessFromApp ? 1 : 0) | (SpeedFromApp ? 2 : 0)), Brightness, Speed, KnobBrightness, KnobSpeed];
            default:
                return null;
        }
    }

    /// <summary>INFO, thẻ 0xA7: định danh, port, chế độ, phiên bản FW, ngày, cờ tính năng, mã HW, tên.</summary>
    private byte[] Info()
    {
        var hw = Encoding.ASCII.GetBytes(HwCode);
        bool app = !Bootloader; // bootloader không biết phiên bản APP
        return [.. U16(BcdDevice), .. U16(Vid), .. U16(Pid), .. U16(64), (byte)Ports, .. U16(MaxLedPerPort),
            (byte)(Bootloader ? 1 : 0), 0xA7,
            app ? FwMajor : (byte)0, app ? FwMinor : (byte)0, .. U32(app ? FwBuild : 0), .. U32(app ? FwDate : 0),
            0x01 | 0x02 | 0x04, // dữ liệu qua USB | độ sáng/tốc độ | header trong MCU
            (byte)hw.Length, .. hw, .. Encoding.ASCII.GetBytes(Name)];
    }

    /// <summary>Chunk STREAM: seq u16, offset u32, tổng u32, cờ (0x01 = chunk cuối), dữ liệu.</summary>
    private void StreamChunk(byte[] p)
    {
        if (StreamPorts == null || p.Length < 11) return;
        ushort seq = U16At(p, 0);
        uint off = U32At(p, 2), total = U32At(p, 6);
        int n = p.Length - 11;
        if (_frame == null || seq != _frameSeq || _frame.Length != total)
        {
            _frame = new byte[total];
            _frameSeq = seq;
        }
        if (off + (ulong)n > total) return;
        Array.Copy(p, 11, _frame, (int)off, n);
        if ((p[10] & 0x01) == 0) return;
        lock (Frames) Frames.Add(_frame);
        _frame = null;
    }

    // ----- Bộ nhớ flash: xoá -> 0xFF theo sector, ghi chỉ kéo bit 1 -> 0 -----
    private static bool Erase(byte[] mem, long off, uint len, int sector)
    {
        if (off < 0 || len == 0 || off + len > mem.Length) return false;
        long from = off / sector * sector, to = Math.Min(mem.Length, (off + len + sector - 1) / sector * sector);
        for (long i = from; i < to; i++) mem[i] = 0xFF;
        return true;
    }

    private static bool Program(byte[] mem, long off, byte[] data)
    {
        if (off < 0 || off + data.Length > mem.Length) return false;
        for (int i = 0; i < data.Length; i++) mem[off + i] &= data[i];
        return true;
    }

    private static byte[]? Read(byte[] mem, long off, int len)
        => off >= 0 && len <= 512 && off + len <= mem.Length ? Slice(mem, off, len) : null;

    private static byte[] Slice(byte[] a, long off, int len)
    {
        var b = new byte[len];
        Array.Copy(a, off, b, 0, len);
        return b;
    }

    private static byte[] Erased(int size)
    {
        var b = new byte[size];
        for (int i = 0; i < b.Length; i++) b[i] = 0xFF;
        return b;
    }

    private static byte[] U16(int v) => [(byte)v, (byte)(v >> 8)];
    private static byte[] U32(uint v) => [(byte)v, (byte)(v >> 8), (byte)(v >> 16), (byte)(v >> 24)];
    private static byte[] U32(int v) => U32((uint)v);
    private static ushort U16At(byte[] p, int i) => (ushort)(p[i] | p[i + 1] << 8);
    private static uint U32At(byte[] p, int i) => BitConverter.ToUInt32(p, i);
    private static void PutU32(byte[] b, int i, uint v) => U32(v).CopyTo(b, i);
}
