/*
 * Draws a radial burst in three left clicks: the centre, the inner radius and then the outer
 * radius, which commits. The _step field moves through Center, Inner and Outer. Each pointer move
 * and each wheel step rebuilds the preview for the current step. The _lastWorld field lets the
 * wheel redraw the preview without a pointer position. On commit, PixelGenerator.RadialBurst makes
 * one list of points per ray, empty lists are dropped, the rest become an AddPortsCommand, and the
 * tool returns to the centre step.
 */
using System.Linq;
using System.Numerics;
using SeldaFen.Core.Commands;
using SeldaFen.Core.Services;

namespace SeldaFen.Core.Tools;

/// <summary>
/// Vẽ tia tròn ba bước: 1) tâm; 2) bán kính trong; 3) bán kính ngoài + số tia -> mỗi tia là một
/// kết nối riêng. Cuộn bánh xe ở bước 3 đổi số tia.
/// </summary>
public sealed class RadialBurstTool : ToolBase
{
    public override ToolType Type => ToolType.RadialBurst;

    Step _step = Step.Center;
    Vector2 _center;
    float _innerRadius;
    /// <summary>
    /// The ray count is kept across Reset, so the next burst starts with the last count used.
    /// </summary>
    int _rays = 12;
    // Vị trí con trỏ gần nhất, để cuộn bánh xe vẽ lại đúng bản xem trước.
    Vector2 _lastWorld;

    public override void Activate(IToolContext ctx) => Reset(ctx);

    public override void PointerDown(IToolContext ctx, ToolPointer p)
    {
        if (p.Button != PointerButton.Left) return;
        switch (_step)
        {
            case Step.Center:
                _center = p.World;
                _step = Step.Inner;
                break;
            case Step.Inner:
                // The inner radius is at least one screen pixel in world units, so a second click
                // on the centre never gives a zero radius.
                _innerRadius = MathF.Max(Vector2.Distance(_center, p.World), ctx.WorldPerPixel);
                _step = Step.Outer;
                break;
            case Step.Outer:
                Commit(ctx, p.World);
                // This returns early because Commit has already reset the tool and cleared the
                // preview.
                return;
        }
        _lastWorld = p.World;
        UpdatePreview(ctx, p.World);
        ctx.RequestRedraw();
    }

    public override void PointerMove(IToolContext ctx, ToolPointer p)
    {
        _lastWorld = p.World;
        UpdatePreview(ctx, p.World);
        ctx.RequestRedraw();
    }

    public override bool Wheel(IToolContext ctx, ToolPointer p, int delta)
    {
        // Outside the outer step this returns false and leaves the ray count unchanged.
        if (_step != Step.Outer) return false;
        // Each wheel event changes the count by exactly one, whatever its size, and never below 3.
        // For example, 12 drops to 11, while 3 stays at 3.
        _rays = Math.Max(3, _rays + (delta > 0 ? 1 : -1));
        UpdatePreview(ctx, _lastWorld);
        ctx.RequestRedraw();
        return true;
    }

    public override void Cancel(IToolContext ctx)
    {
        _step = Step.Center;
        base.Cancel(ctx);
    }

    void Commit(IToolContext ctx, Vector2 world)
    {
        // The outer radius is clamped to the inner one, so a pointer inside the inner circle gives
        // rays with the two radii equal.
        float outer = MathF.Max(Vector2.Distance(_center, world), _innerRadius);
        var streams = PixelGenerator.RadialBurst(_center, _innerRadius, outer, _rays, ctx.Settings.DefaultPixelSpacing)
            .Where(s => s.Count > 0)
            .Cast<IReadOnlyList<Vector2>>()
            .ToList();
        // If every ray came out empty, no command runs, but the tool still resets.
        if (streams.Count > 0)
            ctx.Execute(new AddPortsCommand(streams, "Tia tròn"));
        Reset(ctx);
    }

    void UpdatePreview(IToolContext ctx, Vector2 world)
    {
        float spacing = ctx.Settings.DefaultPixelSpacing;
        switch (_step)
        {
            case Step.Center:
                ctx.SetPreviewPixels(null, true);
                ctx.SetPreviewSegments(null);
                ctx.SetMeasure(null);
                break;
            case Step.Inner:
            {
                float r = Vector2.Distance(_center, world);
                var circle = PixelGenerator.Circle(_center, r, spacing);
                ctx.SetPreviewPixels(circle, false);
                ctx.SetPreviewSegments(null);
                // The label shows how many points the inner circle would have at the current
                // spacing.
                ctx.SetMeasure($"{circle.Count} LED", world);
                break;
            }
            default: // Outer
            {
                float outer = MathF.Max(Vector2.Distance(_center, world), _innerRadius);
                var streams = PixelGenerator.RadialBurst(_center, _innerRadius, outer, _rays, spacing);
                var all = new List<Vector2>();
                var segments = new List<(Vector2 A, Vector2 B)>();
                foreach (var s in streams)
                {
                    if (s.Count == 0) continue;
                    all.AddRange(s);
                    // Each ray's wire preview is one segment from its first point to its last
                    // point.
                    segments.Add((s[0], s[^1]));
                }
                // The bulbs-per-ray label comes from a separate helper call, not from counting the
                // preview lists.
                int perRay = PixelGenerator.RadialBulbsPerRay(_innerRadius, outer, spacing);
                ctx.SetPreviewPixels(all, false);
                ctx.SetPreviewSegments(segments);
                ctx.SetMeasure($"Số tia: {_rays}\nSố bóng/tia: {perRay}", world);
                break;
            }
        }
    }

    void Reset(IToolContext ctx)
    {
        _step = Step.Center;
        ctx.SetPreviewPixels(null, true);
        ctx.SetPreviewSegments(null);
        ctx.SetMeasure(null);
    }

    enum Step { Center, Inner, Outer }
}
