/*
 * Writes a byte buffer to a USB device, found by VID and PID, through the given bulk OUT endpoint.
 * The data goes in chunks of at most 16,384 bytes, each with a 4-second timeout. Progress is
 * reported as (sent, total) once before the first chunk and again after each write. Cancellation
 * is checked before each chunk. A write error or a zero-byte write aborts with UsbFlashException.
 * Cleanup releases the interface, closes the device and calls UsbDevice.Exit, and each step
 * swallows its own error so the remaining steps still run.
 */
using LibUsbDotNet;
using LibUsbDotNet.Main;

namespace SeldaFen.App.Services.Export;

/// <summary>
/// Nạp dữ liệu frame vào MCU qua bulk OUT endpoint USB (WinUSB/libusb).
/// </summary>
public static class UsbFlasher
{
    private const int ChunkSize = 16_384;
    private const int TransferTimeoutMs = 4_000;

    public static void Flash(
        byte[] data,
        int vid,
        int pid,
        byte endpoint,
        Action<long, long>? onProgress = null,
        CancellationToken cancel = default)
    {
        UsbDevice? device = null;
        IUsbDevice? whole = null;

        try
        {
            device = UsbDevice.OpenUsbDevice(new UsbDeviceFinder(vid, pid))
                ?? throw new UsbFlashException(
                    $"Không tìm thấy thiết bị USB (VID 0x{vid:X4}, PID 0x{pid:X4}). " +
                    "Kiểm tra MCU đã cắm và đã cài driver WinUSB/libusb.");

            // Configuration 1 and interface 0 are set up only when the device is exposed as
            // IUsbDevice; otherwise the endpoint writer is opened directly.
            whole = device as IUsbDevice;
            if (whole != null)
            {
                whole.SetConfiguration(1);
                whole.ClaimInterface(0);
            }

            // Ép data flow qua bulk OUT endpoint chính xác của MCU (vd 0x01).
            var writer = device.OpenEndpointWriter((WriteEndpointID)endpoint);

            // With empty data the loop never runs, so the only progress report is (0, 0) and
            // nothing is written.
            long total = data.Length;
            long sent = 0;
            onProgress?.Invoke(0, total);

            while (sent < total)
            {
                cancel.ThrowIfCancellationRequested();

                // For example, a 40,000-byte buffer goes out as 16,384, 16,384 and 7,232 bytes if
                // each write is accepted in full.
                int chunk = (int)Math.Min(ChunkSize, total - sent);
                var payload = new byte[chunk];
                Array.Copy(data, sent, payload, 0, chunk);

                var ec = writer.Write(payload, TransferTimeoutMs, out int wrote);
                if (ec != ErrorCode.None)
                    throw new UsbFlashException($"Lỗi gửi USB: {ec} (đã gửi {sent}/{total} byte).");
                if (wrote <= 0)
                    throw new UsbFlashException($"Thiết bị không nhận dữ liệu (đã gửi {sent}/{total} byte).");

                // The count advances by the bytes actually written, so a partial write makes the
                // next iteration resume from that point.
                sent += wrote;
                onProgress?.Invoke(sent, total);
            }
        }
        finally
        {
            try { whole?.ReleaseInterface(0); } catch { /* ignore */ }
            try { if (device is { IsOpen: true }) device.Close(); } catch { /* ignore */ }
            try { UsbDevice.Exit(); } catch { /* ignore */ }
        }
    }
}

public sealed class UsbFlashException : Exception
{
    public UsbFlashException(string message) : base(message) { }
}
