/*
 * Gauge canvas that hands its drawing to a swappable player UI and can be resized in UV units.
 */
using System;
using Brutal.ImGuiApi;
using Brutal.Numerics;

namespace KSAGEffects.Ui
{
    internal sealed class GEffectsCanvas : KSA.GaugeCanvas
    {
        private GEffectsPlayerUi _ui;

        public GEffectsCanvas(GEffectsPlayerUi ui) => _ui = ui;

        internal void SetUi(GEffectsPlayerUi ui) => _ui = ui;

        internal void SetSizeUv(float sizeX, float sizeY)
        {
            float2 current = Size.ToUv();
            // Changes under 0.0001 on both axes are ignored, which avoids a full reload and
            // redraw.
            if (MathF.Abs(current.X - sizeX) <= 0.0001f && MathF.Abs(current.Y - sizeY) <= 0.0001f)
            {
                return;
            }

            // Keeps the lock flag, then reloads data, caches the transform and updates the pixel
            // rectangle from the new size before marking the canvas dirty.
            Size = new KSA.UvReference(sizeX, sizeY) { Locked = Size.Locked };
            Size.OnDataLoad(KSA.Mod.Empty);
            OnDataLoad(KSA.Mod.Empty);
            CacheTransform();
            Update(GetPixelsMin(), GetPixelsSize());
            MarkDirty();
        }

        protected override void DrawHostedContent(float2 windowPosPixels, float2 windowSizePixels)
        {
            _ui.DrawCanvasContent(this, windowPosPixels, windowSizePixels);
        }
    }
}
