namespace SeldaFen.App.Services.Export;

/// <summary>
/// Mã hoá/giải mã khối khóa của file .mqd.
/// Byte đầu là số ngẫu nhiên; độ dài khóa = byte đó % 20, nếu nhỏ hơn 10
/// thì cộng thêm 10. Tiếp theo là các byte khóa dùng để XOR phần sau của file.
/// </summary>
public static class MqdCrypt
{
    /// <summary>
    /// Sinh khóa ngẫu nhiên và trả về khối khóa (byte độ dài + khóa) để ghi đầu file .mqd.
    /// </summary>
    public static byte[] MakeKeyBlock(Random rng, out byte[] key)
    {
        // The raw byte (0..255), not the length, is stored. The reader recomputes the length the
        // same way, giving 10..19. For example, 203 gives 3, so the length is 13.
        var raw = rng.Next(0, 256);
        var keyLen = raw % 20;
        if (keyLen < 10) keyLen += 10;

        key = new byte[keyLen];
        rng.NextBytes(key);

        var block = new byte[1 + keyLen];
        block[0] = (byte)raw;                 // không bị XOR
        Array.Copy(key, 0, block, 1, keyLen); // khóa ghi nguyên dạng
        return block;
    }

    /// <summary>XOR dọc bộ đệm buf dùng khóa 'key' bắt đầu từ baseIndex.</summary>
    public static void Xor(byte[] buf, int len, byte[] key, int baseIndex)
    {
        // The baseIndex lets one key stream continue across separate buffers. An empty key would
        // throw when taking the remainder.
        for (int i = 0; i < len; i++) buf[i] ^= key[(baseIndex + i) % key.Length];
    }
}
