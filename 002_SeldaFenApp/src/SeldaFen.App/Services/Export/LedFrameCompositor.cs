/*
 * Turns one playback frame of a stack of effect layers into per-LED colors. Prepare takes a time
 * value and asks PlaybackLayerBuilder which clip and frame each layer is playing. It stores each
 * layer's geometry, tint, keying, tiling and blend settings as a LayerSample in a list shared with
 * Sample. Sample maps a canvas point into each stored layer, reads that layer's frame bilinearly,
 * applies black keying and opacity, and blends Normal and Add layers into one color. Prepare must
 * run for a frame before Sample, since Sample only sees the entries left by the latest Prepare.
 */
using System.Drawing;
using System.Numerics;
using SeldaFen.App.Controls;
using SeldaFen.App.Rendering;

namespace SeldaFen.App.Services.Export;

/// <summary>
/// LED 映射导出用的帧合成器. 记录某一帧各图层当前播放的画面及其几何、混合参数,
/// 再对每颗 LED 以其显示位置采样, 产出该帧的逐灯颜色.
/// </summary>
public sealed class LedFrameCompositor
{
    private readonly IReadOnlyList<EffectLayer> layers;
    /// <summary>
    /// Reused across frames and cleared at the start of each Prepare, so entries from an earlier
    /// frame never mix into the current one.
    /// </summary>
    private readonly List<LayerSample> samples = new List<LayerSample>();

    public LedFrameCompositor(IReadOnlyList<EffectLayer> layers)
    {
        this.layers = layers;
    }

    /// <summary>
    /// 合成第 <paramref name="f"/> 帧并记录每个被画到的图层区域.
    /// 返回值是参与合成的图层数 (0 表示该帧全黑).
    /// </summary>
    public int Prepare(double f)
    {
        samples.Clear();

        // Walks from the last layer down to layers[0]; Sample blends entries in list order, so
        // layers[0] is blended last and covers the others in Normal mode.
        for (int i = layers.Count - 1; i >= 0; i--)
        {
            // 导出没有窗口交互, 按时间表判定当前可播放的片段 (非预览模式).
            (EffectLayer layer, EffectClip clip, EffectFrame frame)? active =
                PlaybackLayerBuilder.ActiveOnLayer(layers[i], f, false);
            if (!active.HasValue) continue;
            var (layer, clip, frame) = active.Value;

            // 图层的"规范化矩形": 旋转前那个轴对齐的区域, 也是 LED 要相对它取色的坐标系.
            RectangleF b = layer.Bounds;
            // Zero- or negative-size layers add no entry, so they do not count in the return
            // value.
            if (b.Width <= 0f || b.Height <= 0f) continue;

            Color tint = PlaybackLayerBuilder.EffectiveTint(clip, f);
            samples.Add(new LayerSample
            {
                Center = LayerGeometry.Center(b),
                // 半尺寸按 0.001 限底, 避免极小图层把反缩放除零.
                Half = new Vector2(MathF.Max(0.001f, b.Width / 2f), MathF.Max(0.001f, b.Height / 2f)),
                Rotation = layer.Rotation,
                Frame = frame,
                Brightness = clip.Brightness / 100f,
                Tint = new Vector3(tint.R / 255f, tint.G / 255f, tint.B / 255f),
                Additive = clip.Blend == EffectBlend.Add,

                BlackKeyOn = layer.BlackKeyEnabled,
                Threshold = layer.BlackKeyThreshold / 255f,
                Softness = layer.BlackKeySoftness / 255f,

                // 平铺数至少为 1.
                TileX = Math.Max(1, clip.TileX),
                TileY = Math.Max(1, clip.TileY),
                MirrorX = clip.MirrorX,
                MirrorY = clip.MirrorY,
                FlipX = clip.FlipX,
                FlipY = clip.FlipY,
                KeepAspect = clip.KeepAspect,

                // 图层透明度与片段透明度相乘, 这样 LED 颜色也会随图层 Alpha 变化.
                Opacity = clip.Alpha / 100f * layer.Alpha / 100f,

                // 图层级 LED 选灯掩码, 未选中的 LED 在采样时跳过该图层.
                LedMask = layer.LedMask
            });
        }
        return samples.Count;
    }

    /// <summary>
    /// LED 落在画布 <paramref name="p"/> 位置处, 返回这里会点上的颜色;
    /// 没有任何图层落到这个点时返回纯黑.
    /// </summary>
    public Color Sample(Vector2 p, int ledIndex = -1)
    {
        // Add 层直接累加; Normal 层按非预乘 over 公式依次叠到底色上.
        float normR = 0f, normG = 0f, normB = 0f;
        float addR = 0f, addG = 0f, addB = 0f;
        foreach (LayerSample t in samples)
        {
            // LED 级掩码: null 或长度不足时视为所有 LED 都选中; 未选中的 LED 直接跳过该图层.
            if (ledIndex >= 0 && t.LedMask is { } lm && ledIndex < lm.Length && !lm[ledIndex])
                continue;

            // 先把 p 绕图层中心反向旋转 theta 到图层局部坐标系, 这样后续只需处理轴对齐矩形.
            float phi = -t.Rotation * MathF.PI / 180f;
            // Rotation is in degrees, and negating it undoes the layer's rotation. Example:
            // rotation 90 and a point 10 units right of center gives phi = -π/2, cs = 0, sn = -1,
            // so localX = 0 and localY = -10.
            float cs = MathF.Cos(phi), sn = MathF.Sin(phi);
            float dx = p.X - t.Center.X, dy = p.Y - t.Center.Y;
            float localX = dx * cs - dy * sn;
            float localY = dx * sn + dy * cs;
            // Only points strictly beyond the half extents miss the layer; points exactly on an
            // edge still sample it.
            if (MathF.Abs(localX) > t.Half.X || MathF.Abs(localY) > t.Half.Y) continue;

            // 局部坐标转成 0..1 的图层内坐标 (左上角 = (0,0), 右下角 = (1,1)).
            float nx = localX / t.Half.X * 0.5f + 0.5f;
            // Y is inverted here, so localY = +Half.Y gives ny = 0 (top) and localY = -Half.Y
            // gives ny = 1.
            float ny = 0.5f - localY / t.Half.Y * 0.5f;

            // 先处理 KeepAspect, 再处理 FlipX/Y, 最后才做 repeat / UV 镜像.
            if (t.KeepAspect && t.Frame.Width > 0 && t.Frame.Height > 0)
            {
                // Example: half extents 100×50 give halfAspect 2, and a 100×100 frame gives
                // frameAspect 1, so ny is squeezed by 0.5. The layer's top edge (ny 0) then reads
                // frame row 0.25, and only the middle half of the frame shows.
                float halfAspect = t.Half.X / t.Half.Y;
                float frameAspect = t.Frame.Width / (float)t.Frame.Height;
                if (halfAspect > frameAspect)
                    ny = (ny - 0.5f) * (frameAspect / halfAspect) + 0.5f;
                else
                    nx = (nx - 0.5f) * (halfAspect / frameAspect) + 0.5f;
            }

            if (t.FlipX) nx = 1f - nx;
            if (t.FlipY) ny = 1f - ny;

            // 图层内坐标放大 TileX/TileY 倍再取整, 落入第 tx/ty 个 tile 后, 保留小数部分作为该 tile 内的 UV.
            // repeat=1×1 时与普通采样完全一致 (tx=ty=0, fx/fy 即 nx/ny).
            float gx = nx * t.TileX;
            float gy = ny * t.TileY;
            // Example: with TileX = 3, nx = 0.9 gives gx = 2.7, tx = 2 and fx = 0.7. With nx =
            // 0.5, tx = 1 is odd, so MirrorX turns fx = 0.5 into 1 - 0.5 = 0.5.
            int tx = (int)MathF.Floor(gx);
            int ty = (int)MathF.Floor(gy);
            float fx = gx - tx;
            float fy = gy - ty;
            // 镜像仅翻奇数 tile 的 UV, 偶数 tile 原样, 保持原始图形方向不变.
            if (t.MirrorX && (tx & 1) == 1) fx = 1f - fx;
            if (t.MirrorY && (ty & 1) == 1) fy = 1f - fy;

            // A frame with no usable pixels reads as black, which still covers lower Normal layers
            // by its opacity unless black keying drops it.
            SampleBilinear(t.Frame, fx, fy, out float fr, out float fg, out float fb);

            float opacity = t.Opacity;
            if (t.BlackKeyOn)
            {
                // 用原始像素的最大通道做抠黑判断.
                float lum = MathF.Max(fr, MathF.Max(fg, fb));
                // Example: Threshold 0.2 and Softness 0.1 with lum 0.25 scales opacity by (0.25 -
                // 0.2) / 0.1 = 0.5. A lum of 0.3 or more keeps full opacity.
                if (lum <= t.Threshold) continue;
                if (t.Softness > 0f && lum < t.Threshold + t.Softness)
                    opacity *= Math.Clamp((lum - t.Threshold) / t.Softness, 0f, 1f);
            }
            // Skips layers whose combined alpha is zero, or whose black key faded them out, so
            // they do not touch either accumulator.
            if (opacity <= 0f) continue;

            float srcR = fr * t.Brightness * t.Tint.X;
            float srcG = fg * t.Brightness * t.Tint.Y;
            float srcB = fb * t.Brightness * t.Tint.Z;
            if (t.Additive)
            {
                // Add layers are summed with no clamp here. Two full-opacity layers of 0.7 reach
                // 1.4, which ToByte later clamps to 255.
                addR += srcR * opacity;
                addG += srcG * opacity;
                addB += srcB * opacity;
            }
            else
            {
                float keep = 1f - opacity;
                // Example: opacity 0.5 over a base of 0.4 with a source of 1 gives 0.5 + 0.2 =
                // 0.7.
                normR = srcR * opacity + normR * keep;
                normG = srcG * opacity + normG * keep;
                normB = srcB * opacity + normB * keep;
            }
        }

        // The Add total is laid on top of the Normal result only at the end, so Add layers are
        // never covered by Normal layers, whatever their order.
        return Color.FromArgb(ToByte(normR + addR), ToByte(normG + addG), ToByte(normB + addB));
    }

    /// <summary>
    /// Scales to 0..255, rounds, and clamps; 0.5 gives 127.5, which MathF.Round's
    /// round-half-to-even turns into 128.
    /// </summary>
    private static byte ToByte(float v)
        => (byte)Math.Clamp((int)MathF.Round(v * 255f), 0, 255);

    /// <summary>
    /// 在 BGRA 帧上按 0..1 坐标做双线性采样, 返回 0..1 的 RGB.
    /// 采样中心取 floor(uv * size - 0.5), 与 GL_LINEAR 的语义一致.
    /// </summary>
    private static void SampleBilinear(EffectFrame frame, float nx, float ny, out float r, out float g, out float b)
    {
        int fw = frame.Width, fh = frame.Height;
        // A buffer shorter than width × height × 4 bytes is treated as empty, so a short frame
        // yields black rather than reading past its end.
        if (fw <= 0 || fh <= 0 || frame.Bgra.Length < fw * fh * 4)
        {
            r = g = b = 0f;
            return;
        }

        // Example: fw = 4 and nx = 0.5 give u = 1.5, x0 = 1 and fu = 0.5, an even mix of pixels 1
        // and 2. nx = 0 gives u = -0.5, and both neighbours clamp to pixel 0.
        float u = nx * fw - 0.5f;
        float v = ny * fh - 0.5f;
        int x0 = (int)MathF.Floor(u), y0 = (int)MathF.Floor(v);
        float fu = u - x0, fv = v - y0;
        // Clamping repeats the border pixel, so UVs at or past 0 and 1 blend toward the edge color
        // instead of wrapping.
        int x1 = Math.Clamp(x0, 0, fw - 1);
        int x2 = Math.Clamp(x0 + 1, 0, fw - 1);
        int y1 = Math.Clamp(y0, 0, fh - 1);
        int y2 = Math.Clamp(y0 + 1, 0, fh - 1);

        ReadBgr(frame.Bgra, (y1 * fw + x1) * 4, out float r11, out float g11, out float b11);
        ReadBgr(frame.Bgra, (y1 * fw + x2) * 4, out float r21, out float g21, out float b21);
        ReadBgr(frame.Bgra, (y2 * fw + x1) * 4, out float r12, out float g12, out float b12);
        ReadBgr(frame.Bgra, (y2 * fw + x2) * 4, out float r22, out float g22, out float b22);

        float topR = r11 + (r21 - r11) * fu;
        float topG = g11 + (g21 - g11) * fu;
        float topB = b11 + (b21 - b11) * fu;
        float bottomR = r12 + (r22 - r12) * fu;
        float bottomG = g12 + (g22 - g12) * fu;
        float bottomB = b12 + (b22 - b12) * fu;
        r = topR + (bottomR - topR) * fv;
        g = topG + (bottomG - topG) * fv;
        b = topB + (bottomB - topB) * fv;
    }

    /// <summary>从 BGRA 字节中读出一个像素的 RGB (0..1), 第 4 通道不参与取色.</summary>
    private static void ReadBgr(byte[] bgra, int offset, out float r, out float g, out float b)
    {
        // Bytes are stored blue, green, red, then the fourth channel, which is ignored.
        b = bgra[offset] / 255f;
        g = bgra[offset + 1] / 255f;
        r = bgra[offset + 2] / 255f;
    }

    /// <summary>某个参与合成的图层在该帧的采样参数.</summary>
    private readonly record struct LayerSample(
        Vector2 Center,
        Vector2 Half,
        float Rotation,
        EffectFrame Frame,
        float Brightness,
        Vector3 Tint,
        bool Additive,
        bool BlackKeyOn,
        float Threshold,
        float Softness,
        int TileX,
        int TileY,
        bool MirrorX,
        bool MirrorY,
        bool FlipX,
        bool FlipY,
        bool KeepAspect,
        float Opacity,
        // LED 级掩码: null → 所有 LED 都选中; 否则按 LED 索引过滤.
        bool[]? LedMask);
}
