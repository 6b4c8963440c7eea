/*
 * Converts the boards' one-byte brightness and speed codes to and from whole percentages, rounding
 * halves away from zero and clamping results back into 0..255.
 */
namespace SeldaFen.App.Services.Usb;

/// <summary>
/// 每块板的 [亮度, 速度]（0..255），是否由 APP 设置，以及当前旋钮值。
/// </summary>
public readonly record struct BoardLevels(
    byte Brightness, byte Speed,            // 0..255
    bool BrightnessFromApp, bool SpeedFromApp,
    byte KnobBrightness, byte KnobSpeed)    // 当前旋钮值（参考，只读）
{
    // 线路码 ↔ 百分比
    public static int BrightnessToPercent(byte b) => (int)Math.Round((3 + b * 253 / 255.0) * 100.0 / 256.0, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Inverse of the mapping above: 100% gives (256-3)*255/253 = 255, and 0% gives about -3, which
    /// is clamped to 0.
    /// </summary>
    public static byte PercentToBrightness(int percent) => (byte)Math.Clamp((int)Math.Round((percent * 256 / 100.0 - 3.0) * 255.0 / 253.0, MidpointRounding.AwayFromZero), 0, 255);
    public static int SpeedToPercent(byte s) => (int)Math.Round(s * 100 / 255.0, MidpointRounding.AwayFromZero);
    public static byte PercentToSpeed(int percent) => (byte)Math.Clamp((int)Math.Round(percent * 255 / 100.0, MidpointRounding.AwayFromZero), 0, 255);
}
