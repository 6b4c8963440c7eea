/*
 * Defines a canvas tool driven by activation, pointer, wheel, key and cancel events. Every call
 * receives the IToolContext instead of the tool keeping one. The tool therefore reaches the map,
 * settings and preview overlays through whichever context the caller passes.
 */
using System;
using System.Numerics;
using SeldaFen.Core.Commands;
using SeldaFen.Core.Models;
using SeldaFen.Core.Services;
using static SeldaFen.Core.Utils.Geometry;

namespace SeldaFen.Core.Tools
{
    /// <summary>Mô tả về tool do frontend (WinForms) render trên canvas.</summary>
    public interface ITool
    {
        ToolType Type { get; }
        void Activate(IToolContext ctx);
        void Deactivate(IToolContext ctx);
        void PointerDown(IToolContext ctx, ToolPointer p);
        void PointerMove(IToolContext ctx, ToolPointer p);
        void PointerUp(IToolContext ctx, ToolPointer p);
        bool Wheel(IToolContext ctx, ToolPointer p, int delta);
        void KeyPress(IToolContext ctx, ToolKey key);
        void Cancel(IToolContext ctx);
    }
}
