namespace SeldaFen.App.Services.Usb;

/// <summary>Thông tin Flash được MCU trên board nhận dạng.</summary>
public readonly record struct FlashInfo(
    uint Jedec, uint SizeBytes, int PageSize, int SectorSize, uint AppBase = 0);

/// <summary>Header firmware mà MCU trên board khai báo.</summary>
public readonly record struct McuHeaderInfo(int Format, uint RegionSize, int PageSize);

/// <summary>
/// Thông số thẻ SD, đọc từ CID/CSD của thẻ.
/// </summary>
public readonly record struct SdCardInfo(
    bool Present,
    bool HighCapacity,
    byte ManufacturerId,
    string Oem,
    string ProductName,
    string Revision,
    uint Serial,
    int ProdYear,
    int ProdMonth,
    ulong CapacityBytes,
    double MaxSpeedMHz,
    int CommandClasses)
{
    /// <summary>"SDSC" cho SDHC=0, "SDHC/SDXC" cho SDHC=1.</summary>
    public string TypeText => HighCapacity ? "SDHC/SDXC" : "SDSC";

    /// <summary>Ngày sản xuất dạng MM/YYYY.</summary>
    public string DateText => ProdYear > 0 ? $"{ProdMonth:D2}/{ProdYear}" : "(không rõ)";

    /// <summary>Số serial của thẻ, dạng hex.</summary>
    public string SerialText => $"0x{Serial:X8}";

    /// <summary>Tốc độ max theo CSD.</summary>
    public string SpeedText => MaxSpeedMHz > 0 ? $"{MaxSpeedMHz:0.#} MHz" : "(không rõ)";

    /// <summary>
    /// X3 pads to three hex digits, the width of the CSD's 12-bit command class field.
    /// </summary>
    public string CccText => $"0x{CommandClasses:X3}";

    /// <summary>
    /// Tên nhà sản xuất theo Manufacturer ID. Mã không có trong bảng trả về dạng "0x{id}".
    /// </summary>
    public string ManufacturerName => ManufacturerId switch
    {
        0x01 => "Panasonic",
        0x02 => "Toshiba/Kioxia",
        0x03 => "SanDisk",
        0x1B => "Samsung",
        0x1D => "ADATA",
        0x27 => "Phison",
        0x28 => "Lexar",
        0x31 => "Silicon Power",
        0x41 => "Kingston",
        0x74 => "Transcend",
        0x76 => "Patriot",
        0x82 => "Sony",
        _ => $"0x{ManufacturerId:X2}",
    };

    /// <summary>Dung lượng theo CSD, hiển thị theo GB hoặc MB.</summary>
    public string CapacityText
    {
        get
        {
            // Zero means capacity unknown, so it is not shown as "0 MB".
            if (CapacityBytes == 0) return "(không rõ)";
            // Divides by 2^30 and 2^20 but labels the result GB/MB. For example, 32,010,928,128
            // bytes gives 29.8 GB, while 512,000,000 bytes is under 1 and shows as 488 MB.
            double gib = CapacityBytes / (double)(1L << 30);
            return gib >= 1.0 ? $"{gib:0.#} GB" : $"{CapacityBytes / (double)(1L << 20):0} MB";
        }
    }
}
