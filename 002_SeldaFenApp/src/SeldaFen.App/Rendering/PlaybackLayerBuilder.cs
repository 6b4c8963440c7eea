/*
 * Turns the timeline's effect layers into compositor layers for one frame position f. Build asks
 * ActiveOnLayer for each layer's first enabled clip covering f. That clip yields a procedurally
 * rendered frame, a frame from the video stream cache, or a frame from fully decoded media.
 * VideoFrameAt maps elapsed frames to a source frame index, applying the start offset, looping and
 * reverse. Build then packs bounds, rotation, tint, blend and key settings into one compositor
 * layer per active layer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using SeldaFen.App.Controls;
using SeldaFen.App.Services;
using static SeldaFen.Core.Utils.Geometry;

namespace SeldaFen.App.Rendering;

public static class PlaybackLayerBuilder
{
    /// <summary>
    /// Walks the layers from last to first, so the result is in reverse layer order; it returns
    /// null, not an empty list, when no layer has a drawable clip at f.
    /// </summary>
    public static List<GlEffectCompositor.Layer> Build(IReadOnlyList<EffectLayer> layers, double f)
    {
        List<GlEffectCompositor.Layer> list = null;
        for (int index = layers.Count - 1; index >= 0; index--)
        {
            var active = ActiveOnLayer(layers[index], f, true);
            if (active.HasValue)
            {
                var entry = active.Value;
                EffectLayer layer = entry.Item1;
                EffectClip clip = entry.Item2;
                EffectFrame frame = entry.Item3;
                RectangleF bounds = layer.Bounds;
                // Layers with zero or negative width or height are skipped.
                if (!(bounds.Width <= 0f) && !(bounds.Height <= 0f))
                {
                    Color color = EffectiveTint(clip, f);
                    List<GlEffectCompositor.Layer> target = list;
                    if (target == null)
                    {
                        target = new List<GlEffectCompositor.Layer>();
                        list = target;
                    }
                    // Brightness and alphas are percentages and the key values are 0–255 bytes, so
                    // all are scaled to 0–1; a clip alpha of 50 on a layer alpha of 80 gives 0.5 ×
                    // 0.8 = 0.4.
                    target.Add(new GlEffectCompositor.Layer(LayerGeometry.Center(bounds), new System.Numerics.Vector2(bounds.Width / 2f, bounds.Height / 2f), layer.Rotation, frame, clip.Brightness / 100f, new System.Numerics.Vector3(color.R / 255f, color.G / 255f, color.B / 255f), clip.Blend == EffectBlend.Add, layer.BlackKeyEnabled, layer.BlackKeyThreshold / 255f, layer.BlackKeySoftness / 255f, clip.TileX, clip.TileY, clip.MirrorX, clip.MirrorY, clip.FlipX, clip.FlipY, clip.KeepAspect, clip.Alpha / 100f * layer.Alpha / 100f, layer.LedMask));
                }
            }
        }
        return list;
    }

    public static Color EffectiveTint(EffectClip clip, double f)
    {
        ColorSel? tintSel = clip.TintSel;
        if (!tintSel.HasValue)
        {
            return Color.White;
        }
        // The palette is sampled at the clip-relative frame, f − Start rounded; f = 130.6 with
        // Start = 100 gives 31.
        return clip.PaletteFor("@tint").Resolve(tintSel.GetValueOrDefault(), (long)Math.Round(f - clip.Start));
    }

    /// <summary>
    /// The first enabled clip whose half-open range [Start, End) holds f and that produces a frame
    /// wins; clips that can't produce a frame are passed over for the next one.
    /// </summary>
    public static (EffectLayer Layer, EffectClip Clip, EffectFrame Frame)? ActiveOnLayer(EffectLayer layer, double f, bool streamingVideo = true)
    {
        foreach (EffectClip clip in layer.Clips)
        {
            if (!clip.Enabled || f < clip.Start || f >= clip.End)
            {
                continue;
            }
            if (clip.FxKind != 0)
            {
                // A speed of zero or less counts as 100%; a speed of 150 plays 1.5 source frames
                // per timeline frame.
                double fxSpeed = ((clip.Speed <= 0) ? 1 : (clip.Speed / 100.0));
                double time = (f - clip.Start) * fxSpeed;
                bool reverse = clip.Direction == EffectDirection.Reverse;
                if (reverse)
                {
                    // For procedural effects, reverse direction just negates the time passed to
                    // the renderer.
                    time = 0.0 - time;
                }
                return (layer, clip, MagicFxRegistry.Render(clip.FxKind, clip.FxParams, clip.PaletteFor, time, layer.Bounds.Width, layer.Bounds.Height));
            }
            if (string.IsNullOrEmpty(clip.SourcePath))
            {
                continue;
            }
            double speed = ((clip.Speed <= 0) ? 1 : (clip.Speed / 100.0));
            // This truncates toward zero: with speed 150 and 5 frames elapsed, sampleIndex is 7.
            int sampleIndex = (int)((f - clip.Start) * speed);
            if (streamingVideo && EffectDecoder.IsVideoFile(clip.SourcePath))
            {
                long? frameCount = VideoStreamCache.FrameCount(clip);
                // A missing count reads as 0 here, so both unknown and empty videos are skipped.
                if (frameCount.GetValueOrDefault() <= 0)
                {
                    continue;
                }
                long frameIndex = VideoFrameAt(clip, sampleIndex, frameCount.Value);
                EffectFrame effectFrame = VideoStreamCache.GetFrame(clip, frameIndex);
                if (effectFrame == null)
                {
                    continue;
                }
                return (layer, clip, effectFrame);
            }
            var effectFrames = EffectDecoder.Decode(clip.SourcePath, EffectDecoder.MaxFrames);
            if (effectFrames.Count != 0)
            {
                int decodedIndex = (int)VideoFrameAt(clip, sampleIndex, effectFrames.Count);
                return (layer, clip, effectFrames.Frames[decodedIndex]);
            }
        }
        return null;
    }

    private static long VideoFrameAt(EffectClip c, long sampleIndex, long count)
    {
        // Start is clamped into the valid range first. Take 10 frames with VideoStartFrame 3,
        // giving a span of 7. When looping, sampleIndex 9 wraps to 3 + 2 = 5, and reverse then
        // turns 5 into 10 − 1 − 2 = 7. When not looping, sampleIndex 20 gives 23, which is clamped
        // to 9.
        long start = Math.Clamp((long)c.VideoStartFrame, 0L, Math.Max(0L, count - 1));
        long span = Math.Max(1L, count - start);
        long value = (c.Loop ? (start + ((sampleIndex % span + span) % span)) : Math.Clamp(start + sampleIndex, 0L, count - 1));
        if (c.Direction == EffectDirection.Reverse)
        {
            value = count - 1 - (value - start);
        }
        return Math.Clamp(value, 0L, count - 1);
    }
}
