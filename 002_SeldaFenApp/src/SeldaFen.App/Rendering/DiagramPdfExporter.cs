/*
 * Builds a single-page PDF of a pixel map entirely in memory and then writes it to a file. Save
 * computes a scale from map units to PDF points. It then draws the content stream in paint order:
 * port links, direction arrows, LED discs or squares, port numbers, and finally the title block.
 * An optional logo is loaded through System.Drawing, flattened to RGB and compressed. WritePdf
 * assembles fixed-numbered objects (catalog 1, pages 2, page 3, content 4, Helvetica 5, logo 6).
 * It records each object's byte offset so the xref table can point at it. Both streams use the
 * zlib wrapper produced by Deflate and Adler32.
 */
using System.Globalization;
using System.IO.Compression;
using System.Numerics;
using System.Text;
using SeldaFen.Core.Models;

namespace SeldaFen.App.Rendering;

/// <summary>
/// Exports the pixel map as a PDF diagram: port links, pixel LEDs correctly
/// scaled, with a title block above. Hand-rolled single-page PDF generator,
/// so no external library is needed for flat vector output. Text uses only
/// the base 14 PDF fonts (ASCII).
/// </summary>
public static class DiagramPdfExporter
{
    /// <summary>
    /// Holds zlib-compressed, padding-free RGB bytes with the pixel size that the image XObject
    /// header declares.
    /// </summary>
    private sealed record LogoImage(byte[] Flate, int Width, int Height);

    private const double Kappa = 0.5522847498307936; // bezier circle constant
    private const float TitleHeight = 84f;

    /// <summary>
    /// Map y is not flipped, so larger map Y lands higher on the page because PDF y grows upward.
    /// </summary>
    public static void Save(PixelMap map, string path, bool roundPixels, float ledDiameter)
    {
        // An empty map still yields a page: its content size falls back to one LED diameter plus
        // margins.
        var bounds = map.ContentBounds();
        // Clamping to at least 1 keeps the 12 / ledDiameter division below finite and non-zero.
        ledDiameter = MathF.Max(ledDiameter, 1f);
        float margin = ledDiameter * 2f;
        float contentW = (bounds.IsEmpty ? ledDiameter : bounds.Size.X) + margin * 2f;
        float contentH = (bounds.IsEmpty ? ledDiameter : bounds.Size.Y) + margin * 2f;

        // Scale: pixel diameter of 12 PDF points, capped so the widest side
        // stays around 2000 pt.
        float scale = 12f / ledDiameter;
        // Example: ledDiameter 4 gives 12/4 = 3, but content 1000 wide gives 2000/1000 = 2, so
        // scale is 2 and each LED is 8 pt wide.
        scale = MathF.Min(scale, 2000f / MathF.Max(contentW, contentH));
        scale = MathF.Max(scale, 0.01f);

        // The origin sits one margin below and left of the content bounds, so the margin becomes
        // the blank border of the drawing.
        float originX = bounds.Min.X - margin;
        float originY = bounds.Min.Y - margin;
        Vector2 ToPage(Vector2 p) => new((p.X - originX) * scale, (p.Y - originY) * scale);

        float drawW = contentW * scale;
        float drawH = contentH * scale;
        var logo = LoadLogoImage();
        // The page is at least 470 pt wide so the title text fits beside the logo; narrower
        // drawings stay left-aligned at x 0.
        float pageW = MathF.Max(drawW, 470f);
        float pageH = drawH + TitleHeight;

        float diaPx = ledDiameter * scale;
        float r = diaPx * 0.5f;
        // The first pixel of each port is drawn 1.5 times larger so its port number fits inside.
        float ridgeR = r * 1.5f;
        float stroke = MathF.Max(0.4f, r * 0.3f);
        float border = MathF.Max(0.25f, r * 0.1f);

        var body = new StringBuilder();
        // Port connections FIRST, beneath the pixels, as in the visualizer.
        var link = PixelPalette.Connection;
        // The RG operator sets the stroke colour from the connection colour's first three
        // components. The "1 J 1 j" operators give round caps and joins.
        body.Append(Num(link.X)).Append(' ').Append(Num(link.Y)).Append(' ').Append(Num(link.Z)).Append(" RG\n")
            .Append(Num(stroke)).Append(" w\n1 J 1 j\n");
        foreach (var port in map.Ports)
        {
            // Each consecutive pair of pixel ids becomes one line segment. A pair with a missing
            // pixel is skipped, which leaves a gap instead of bridging across it.
            for (int i = 0; i + 1 < port.PixelIds.Count; i++)
            {
                var a0 = map.GetPixel(port.PixelIds[i]);
                var a1 = map.GetPixel(port.PixelIds[i + 1]);
                if (a0 == null || a1 == null) continue;
                var p0 = ToPage(a0.Position);
                var p1 = ToPage(a1.Position);
                body.Append(Num(p0.X)).Append(' ').Append(Num(p0.Y)).Append(" m ")
                    .Append(Num(p1.X)).Append(' ').Append(Num(p1.Y)).Append(" l S\n");
            }
        }
        AppendDirectionArrows(body, map, ToPage, r, ridgeR, link);

        // LED pixels: filled circles at exact map positions
        body.Append("0.27 0.27 0.30 RG\n")        // dark ridge border
            .Append(Num(border)).Append(" w\n");
        foreach (var pixel in map.Pixels)
        {
            // The returned vector supplies the fill colour through its X/Y/Z components, set with
            // rg. The stroke stays the ridge grey set above.
            var state = PixelPalette.ColorFor(pixel, map);
            var c = ToPage(pixel.Position);
            float pr = IsPixel0(pixel) ? ridgeR : r;
            // Per-port colour fill + dark ridge border (visualizer parity).
            body.Append(Num(state.X)).Append(' ').Append(Num(state.Y)).Append(' ').Append(Num(state.Z))
                .Append(" rg\n");
            if (roundPixels)
                AppendCircle(body, c.X, c.Y, pr);
            else
                // Rectangular LEDs (always at least the pixel size).
                body.Append(Num(c.X - pr)).Append(' ').Append(Num(c.Y - pr)).Append(' ')
                    .Append(Num(2f * pr)).Append(' ').Append(Num(2f * pr)).Append(" re\n");
            // B fills with the current rg colour and strokes with the RG ridge grey in one
            // operation.
            body.Append("B\n");                    // fill + stroke border
        }

        // Port labels: white numbers on pixel 0 (per-port, as in the visualizer)
        body.Append("BT 1 1 1 rg\n");
        foreach (var port in map.Ports)
        {
            // Ports without pixels are skipped. So is a port whose first id does not resolve,
            // because the label is anchored on that pixel.
            if (port.PixelCount == 0) continue;
            var pixel = map.GetPixel(port.PixelIds[0]);
            if (pixel == null) continue;
            var c = ToPage(pixel.Position);
            string label = port.Number.ToString(CultureInfo.InvariantCulture);
            // 0.556 approximates a Helvetica digit width in em. Example ridgeR 9, label "12":
            // min(11.25, 14.4/1.112 ≈ 12.95) gives 11.25, and the floor of 3 is not reached.
            float fs = MathF.Max(3f, MathF.Min(ridgeR * 1.25f, ridgeR * 1.6f / MathF.Max(1f, label.Length * 0.556f)));
            // The estimated text width is halved to centre the label; the 0.36·fs drop roughly
            // centres digit height on the pixel.
            float tw = label.Length * fs * 0.556f;
            // The label is written unescaped, which relies on an integer's text holding no
            // parentheses or backslashes.
            body.Append("/F1 ").Append(Num(fs)).Append(" Tf 1 0 0 1 ")
                .Append(Num(c.X - tw / 2)).Append(' ').Append(Num(c.Y - fs * 0.36f))
                .Append(" Tm (").Append(label).Append(") Tj\n");
        }
        body.Append("ET\n");

        // The title block starts at y = drawH, so it occupies the TitleHeight band added above the
        // drawing.
        AppendTitleBlock(body, map, pageW, pageH, drawH, logo);

        // ASCII encoding turns any non-ASCII character into '?', which is why text sticks to the
        // base-14 font's ASCII range.
        WritePdf(path, pageW, pageH, Encoding.ASCII.GetBytes(body.ToString()), logo);
    }

    /// <summary>
    /// Draws a grey rule at blockY, then an optional logo at the left, then three 12 pt text lines.
    /// The text starts right of the logo, or at 14 pt without one.
    /// </summary>
    private static void AppendTitleBlock(StringBuilder b, PixelMap map, float pageW, float pageH, float blockY,
        LogoImage? logo)
    {
        // logo + text side by side; area separated by a baseline
        b.Append("0.80 0.80 0.83 RG 1 w\n")
         .Append("0 ").Append(Num(blockY)).Append(" m ").Append(Num(pageW)).Append(' ').Append(Num(blockY)).Append(" l S\n");

        float left = 14f;
        if (logo is not null)
        {
            const float MaxH = 62f;
            // Example: a 400×100 logo gives h = 60, w = 240. That exceeds 190, so w = 190 and h =
            // 47.5. The text then starts at 14 + 190 + 28 = 232.
            float h = MathF.Min(MaxH, TitleHeight - 24f);
            float w = h * logo.Width / logo.Height;
            const float MaxW = 190f;
            if (w > MaxW) { w = MaxW; h = w * logo.Height / logo.Width; }
            float x = 14f;
            float y = blockY + (TitleHeight - h) / 2f; // vertically centred
            // The cm operator scales the unit-square image to w×h at (x, y); q/Q keeps that
            // transform from leaking into later drawing.
            b.Append("q ").Append(Num(w)).Append(" 0 0 ").Append(Num(h)).Append(' ')
             .Append(Num(x)).Append(' ').Append(Num(y)).Append(" cm /Logo Do Q\n");
            left = x + w + 28f;
        }

        // Only ports that actually hold pixels are counted.
        int ports = 0;
        foreach (var port in map.Ports)
            if (port.PixelCount > 0) ports++;
        string date = DateTime.Now.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);

        // The three lines sit 22, 40 and 58 pt below the page top, inside the title band.
        float baseY = pageH - 22f;
        b.Append("BT /F1 12 Tf 0.10 0.10 0.13 rg\n");
        Line(b, left, baseY, $"Ports: {ports}");
        Line(b, left, baseY - 18f, $"Total LEDs: {map.PixelCount}");
        Line(b, left, baseY - 36f, "Exported: " + date);
        b.Append("ET\n");
    }

    private static void Line(StringBuilder b, float x, float y, string text)
        => b.Append("1 0 0 1 ").Append(Num(x)).Append(' ').Append(Num(y)).Append(" Tm (").Append(Escape(text)).Append(") Tj\n");

    /// <summary>
    /// Escapes backslash first so the backslashes added for parentheses are not doubled again.
    /// Other characters pass through as they are.
    /// </summary>
    private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");

    /// <summary>
    /// Draws an open chevron at the midpoint of each segment, pointing from the earlier pixel to
    /// the next one, in the link colour darkened to 60%.
    /// </summary>
    private static void AppendDirectionArrows(StringBuilder b, PixelMap map, Func<Vector2, Vector2> toPage,
        float pixelR, float ridgeR, Vector4 colour)
    {
        float arrowLen = MathF.Max(3f, pixelR * 1.1f);
        float arrowHalfW = arrowLen * 0.55f;
        float minLen = MathF.Max(16f, ridgeR * 2.6f);
        float strokeW = MathF.Max(0.4f, pixelR * 0.26f);
        b.Append(Num(colour.X * 0.6f)).Append(' ').Append(Num(colour.Y * 0.6f)).Append(' ').Append(Num(colour.Z * 0.6f)).Append(" RG\n")
         .Append(Num(strokeW)).Append(" w\n");
        foreach (var port in map.Ports)
        {
            // Spacing is tracked per port, so arrows on different ports never suppress each other.
            Vector2? prevArrow = null;
            for (int i = 0; i + 1 < port.PixelIds.Count; i++)
            {
                var a0 = map.GetPixel(port.PixelIds[i]);
                var a1 = map.GetPixel(port.PixelIds[i + 1]);
                if (a0 == null || a1 == null) continue;
                var p0 = toPage(a0.Position);
                var p1 = toPage(a1.Position);
                var mid = (p0 + p1) * 0.5f;
                // A segment whose midpoint lies within minLen of the last drawn arrow gets none,
                // which thins arrows on densely packed chains.
                if (prevArrow is { } prev && Vector2.Distance(prev, mid) < minLen) continue;
                var dir = p1 - p0;
                float len = dir.Length();
                // Coincident pixels have no direction, and normalising them would divide by about
                // zero.
                if (len < 0.01f) continue;
                dir /= len;
                var normal = new Vector2(-dir.Y, dir.X);
                var tip = mid + dir * (arrowLen * 0.5f);
                var tail = mid - dir * (arrowLen * 0.5f);
                // Both head points sit behind the midpoint on either side of the line, so the
                // stroked path headL→tip→headR forms a V opening backward.
                var headL = tail + normal * arrowHalfW;
                var headR = tail - normal * arrowHalfW;
                b.Append(Num(headL.X)).Append(' ').Append(Num(headL.Y)).Append(" m ")
                 .Append(Num(tip.X)).Append(' ').Append(Num(tip.Y)).Append(" l ")
                 .Append(Num(headR.X)).Append(' ').Append(Num(headR.Y)).Append(" l S\n");
                prevArrow = mid;
            }
        }
    }

    /// <summary>
    /// Builds a closed circle from four cubic Bezier quarter arcs. It starts at the rightmost point
    /// and runs counter-clockwise; the control points lie Kappa·r along the tangents.
    /// </summary>
    private static void AppendCircle(StringBuilder b, float cx, float cy, float r)
    {
        float k = (float)(Kappa * r);
        b.Append(Num(cx + r)).Append(' ').Append(Num(cy)).Append(" m\n" );
        b.Append(Num(cx + r)).Append(' ').Append(Num(cy + k)).Append(' ').Append(Num(cx + k)).Append(' ').Append(Num(cy + r)).Append(' ').Append(Num(cx)).Append(' ').Append(Num(cy + r)).Append(" c\n");
        b.Append(Num(cx - k)).Append(' ').Append(Num(cy + r)).Append(' ').Append(Num(cx - r)).Append(' ').Append(Num(cy + k)).Append(' ').Append(Num(cx - r)).Append(' ').Append(Num(cy)).Append(" c\n");
        b.Append(Num(cx - r)).Append(' ').Append(Num(cy - k)).Append(' ').Append(Num(cx - k)).Append(' ').Append(Num(cy - r)).Append(' ').Append(Num(cx)).Append(' ').Append(Num(cy - r)).Append(" c\n");
        b.Append(Num(cx + k)).Append(' ').Append(Num(cy - r)).Append(' ').Append(Num(cx + r)).Append(' ').Append(Num(cy - k)).Append(' ').Append(Num(cx + r)).Append(' ').Append(Num(cy)).Append(" c\n");
    }

    private static bool IsPixel0(Pixel p) => p.HasPort && p.Index == 0;

    /// <summary>
    /// Writes at most three decimals with a '.' separator whatever the current culture, since PDF
    /// numbers must use a dot.
    /// </summary>
    private static string Num(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>Loads the logo (next to the executable ➜ Assets ➜ logo.jpg) as flattened RGB without transparency.</summary>
    private static LogoImage? LoadLogoImage()
    {
        // Candidates are tried in order and the first one that loads wins. Any failure, including
        // a missing or corrupt file, moves on to the next; null means no logo.
        foreach (var candidate in LogoCandidatePaths())
        {
            if (!File.Exists(candidate)) continue;
            try
            {
                using var source = new System.Drawing.Bitmap(candidate);
                // Drawing onto a white 24-bit board replaces any transparency with white, because
                // the image object carries no alpha.
                using var board = new System.Drawing.Bitmap(source.Width, source.Height,
                    System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                using (var g = System.Drawing.Graphics.FromImage(board))
                {
                    g.Clear(System.Drawing.Color.White);
                    g.DrawImage(source, 0, 0, source.Width, source.Height);
                }
                var rgb = LockRgb(board);
                return new LogoImage(Deflate(rgb), board.Width, board.Height);
            }
            catch { /* image unreadable → continue without a logo */ }
        }
        return null;
    }

    /// <summary>
    /// The paths are yielded lazily in a fixed order: logo.png beside the executable, then
    /// Assets/logo.png, then logo.jpg.
    /// </summary>
    private static IEnumerable<string> LogoCandidatePaths()
    {
        string baseDir = AppContext.BaseDirectory;
        yield return Path.Combine(baseDir, "logo.png");
        yield return Path.Combine(baseDir, "Assets", "logo.png");
        yield return Path.Combine(baseDir, "logo.jpg");
    }

    /// <summary>Bitmap (24-bit) ➜ interleaved RGB bytes with no stride padding.</summary>
    private static byte[] LockRgb(System.Drawing.Bitmap bmp)
    {
        const System.Drawing.Imaging.PixelFormat F = System.Drawing.Imaging.PixelFormat.Format24bppRgb;
        var rect = new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height);
        var data = bmp.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, F);
        try
        {
            int stride = data.Stride;
            // Rows are padded to the stride, a multiple of 4 bytes. Example: width 3 needs 9 bytes
            // per row but the stride is 12.
            var raw = new byte[stride * bmp.Height];
            System.Runtime.InteropServices.Marshal.Copy(data.Scan0, raw, 0, raw.Length);

            var rgb = new byte[bmp.Width * bmp.Height * 3];
            for (int y = 0; y < bmp.Height; y++)
            {
                int rowSrc = y * stride;
                int rowDst = y * bmp.Width * 3;
                for (int x = 0; x < bmp.Width; x++)
                {
                    int s = rowSrc + x * 3;
                    int d = rowDst + x * 3;
                    // GDI+ stores 24-bit pixels as B, G, R, so the bytes are reversed into the R,
                    // G, B order that DeviceRGB expects.
                    rgb[d] = raw[s + 2];     // R
                    rgb[d + 1] = raw[s + 1]; // G
                    rgb[d + 2] = raw[s];     // B
                }
            }
            return rgb;
        }
        finally { bmp.UnlockBits(data); }
    }

    private static void WritePdf(string path, float width, float height, byte[] content, LogoImage? logo)
    {
        // The logo resource is referenced only when a logo exists, matching whether object 6 is
        // added below.
        var page = Encoding.ASCII.GetBytes(
            $"<</Type/Page/Parent 2 0 R/MediaBox[0 0 {Num(width)} {Num(height)}]" +
            (logo is null ? "/Resources<</Font<</F1 5 0 R>>>>" : "/Resources<</Font<</F1 5 0 R>>/XObject<</Logo 6 0 R>>>>") +
            "/Contents 4 0 R>>");
        var flate = Deflate(content);
        var objects = new List<byte[]>
        {
            Encoding.ASCII.GetBytes("<</Type/Catalog/Pages 2 0 R>>"),
            Encoding.ASCII.GetBytes("<</Type/Pages/Kids[3 0 R]/Count 1>>"),
            page,
            Concat(Encoding.ASCII.GetBytes($"<</Length {flate.Length}/Filter/FlateDecode>>\nstream\n"), flate, Encoding.ASCII.GetBytes("\nendstream")),
            Encoding.ASCII.GetBytes("<</Type/Font/Subtype/Type1/BaseFont/Helvetica>>")
        };
        if (logo is not null)
            objects.Add(Concat(
                Encoding.ASCII.GetBytes($"<</Type/XObject/Subtype/Image/Width {logo.Width}/Height {logo.Height}" +
                                        $"/ColorSpace/DeviceRGB/BitsPerComponent 8/Filter/FlateDecode/Length {logo.Flate.Length}>>\nstream\n"),
                logo.Flate, Encoding.ASCII.GetBytes("\nendstream")));

        using var file = new FileStream(path, FileMode.Create, FileAccess.Write);
        void Write(byte[] bytes) => file.Write(bytes, 0, bytes.Length);

        Write(Ascii("%PDF-1.4\n"));
        Write(new byte[] { 0x25, 0xE2, 0xE3, 0xCF, 0xD3, 0x0A }); // binary marker

        // Index 0 stays unused so that offsets[n] belongs to object n; xref entry 0 is the fixed
        // free-list head.
        var offsets = new long[objects.Count + 1];
        for (int i = 0; i < objects.Count; i++)
        {
            // Offsets are taken from the stream position before each object header, which is what
            // the xref table must record.
            offsets[i + 1] = file.Position;
            Write(Ascii($"{i + 1} 0 obj\n"));
            Write(objects[i]);
            Write(Ascii("\nendobj\n"));
        }

        long xref = file.Position;
        var x = new StringBuilder();
        x.Append("xref\n0 ").Append(objects.Count + 1).Append('\n');
        x.Append("0000000000 65535 f \n");
        for (int i = 1; i <= objects.Count; i++)
            x.Append(offsets[i].ToString("D10")).Append(" 00000 n \n");
        x.Append("trailer\n<</Size ").Append(objects.Count + 1).Append("/Root 1 0 R>>\n");
        // startxref gives the byte offset of the xref keyword, captured before the table was
        // written.
        x.Append("startxref\n").Append(xref).Append("\n%%EOF\n");
        Write(Ascii(x.ToString()));
    }

    private static byte[] Ascii(string s) => Encoding.ASCII.GetBytes(s);

    private static byte[] Concat(params byte[][] parts)
    {
        var output = new byte[parts.Sum(p => p.Length)];
        int pos = 0;
        foreach (var part in parts)
        {
            Buffer.BlockCopy(part, 0, output, pos, part.Length);
            pos += part.Length;
        }
        return output;
    }

    /// <summary>zlib framing around a raw DEFLATE stream (PDF FlateDecode filter).</summary>
    private static byte[] Deflate(byte[] data)
    {
        // Two zlib header bytes come first, then the raw DEFLATE data, then a big-endian Adler-32
        // of the uncompressed input. FlateDecode needs this full wrapper, which DeflateStream
        // alone does not emit.
        using var output = new MemoryStream();
        output.WriteByte(0x78);
        output.WriteByte(0x9C);
        // leaveOpen keeps the MemoryStream usable after the DeflateStream is disposed; the dispose
        // flushes the final compressed block before the checksum is appended.
        using (var deflate = new DeflateStream(output, CompressionLevel.Optimal, leaveOpen: true))
            deflate.Write(data, 0, data.Length);

        uint adler = Adler32(data);
        output.WriteByte((byte)(adler >> 24));
        output.WriteByte((byte)(adler >> 16));
        output.WriteByte((byte)(adler >> 8));
        output.WriteByte((byte)adler);
        return output.ToArray();
    }

    private static uint Adler32(byte[] data)
    {
        const uint Mod = 65521;
        // a starts at 1 and b at 0, so empty input gives the checksum 1.
        uint a = 1, b = 0;
        int i = 0;
        int length = data.Length;
        while (length > 0)
        {
            // Taking the modulo at least every 5552 bytes keeps a and b from overflowing a uint.
            int chunk = Math.Min(5552, length);
            length -= chunk;
            while (chunk-- > 0)
            {
                a += data[i++];
                b += a;
            }
            a %= Mod;
            b %= Mod;
        }
        return (b << 16) | a;
    }
}
