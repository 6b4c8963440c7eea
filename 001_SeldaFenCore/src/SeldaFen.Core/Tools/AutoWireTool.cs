/*
 * Handles a left click on a pixel that is part of the current selection. It orders the selected
 * pixels into a greedy nearest-neighbour chain starting at the clicked pixel, creates one port
 * from that chain, then hands control back to the select tool. Other buttons, an empty selection,
 * or a click off the selection do nothing and leave this tool active.
 */
using System.Numerics;
using SeldaFen.Core.Commands;
using SeldaFen.Core.Models;

namespace SeldaFen.Core.Tools;

/// <summary>
/// One-click wiring of the current pixel selection, nearest-neighbour order
/// starting from the clicked pixel.
/// </summary>
public sealed class AutoWireTool : ToolBase
{
    public override ToolType Type => ToolType.AutoWire;

    public override void PointerDown(IToolContext ctx, ToolPointer p)
    {
        if (p.Button != PointerButton.Left) return;

        var selected = new HashSet<int>(ctx.Map.SelectedIds);
        if (selected.Count == 0) return;

        var hit = ctx.Map.HitTest(p.World, ctx.HitRadiusWorld);
        if (hit == null || !selected.Contains(hit.Id)) return;

        var ids = NearestNeighbourOrder(ctx.Map, selected, hit.Id);
        if (ids.Count > 0)
            ctx.Execute(new CreatePortCommand(ctx.NextPortName(), ids));
        // This runs even when the ordering comes back empty, so any click that reaches here ends
        // the tool.
        ctx.ReturnToSelectTool();
    }

    /// <summary>
    /// Ids whose pixel no longer exists are dropped first. Example: starting at (0,0) with (5,0)
    /// and (1,0) left, the chain picks (1,0) and then (5,0).
    /// </summary>
    private static List<int> NearestNeighbourOrder(PixelMap map, HashSet<int> ids, int startId)
    {
        var remaining = new List<int>();
        foreach (var id in ids)
            if (map.GetPixel(id) != null) remaining.Add(id);

        var ordered = new List<int>(remaining.Count);
        if (!remaining.Remove(startId)) return ordered;   // startId is stale → nothing to wire
        ordered.Add(startId);
        var cur = map.GetPixel(startId)!.Position;

        while (remaining.Count > 0)
        {
            int best = -1;
            float bestDist = float.MaxValue;
            for (int i = 0; i < remaining.Count; i++)
            {
                // Squared distance ranks candidates the same as true distance. The strict < keeps
                // the earliest candidate on ties, and that order follows the HashSet's
                // enumeration.
                float d = Vector2.DistanceSquared(cur, map.GetPixel(remaining[i])!.Position);
                if (d < bestDist) { bestDist = d; best = i; }
            }
            int id = remaining[best];
            remaining.RemoveAt(best);
            ordered.Add(id);
            cur = map.GetPixel(id)!.Position;
        }
        return ordered;
    }
}
