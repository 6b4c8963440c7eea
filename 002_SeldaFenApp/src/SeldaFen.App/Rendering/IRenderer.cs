/*
 * Defines a disposable renderer contract: setup, resizing, and drawing a pixel map through a
 * camera with an overlay.
 */
using SeldaFen.Core.Models;

namespace SeldaFen.App.Rendering;

public interface IRenderer : IDisposable
{
    void Initialize();
    void Resize(int width, int height);
    void Render(PixelMap map, Camera2D camera, RenderOverlay overlay);
}
