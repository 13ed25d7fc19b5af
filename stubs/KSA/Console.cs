/*
 * Stand-in for the game's console look (KSA): ConsoleStyle's windows, sections and colours,
 * ConsoleWidgets, the interface scale, and the gauge canvas with its UV size. Windows and widgets
 * go through the ImGui stand-in, so they reach its transcript and its queued click; a window's
 * close control is a button "Close" inside its window id.
 */
using System;
using Brutal.ImGuiApi;
using Brutal.Numerics;

namespace KSA;

public static class ImGuiHelper
{
   public static float InterfaceScale => 1f;
}

public static class ConsoleStyle
{
   public static float4 Danger = new(0.93f, 0.33f, 0.31f, 1f);
   public static float4 Pending = new(0.96f, 0.72f, 0.26f, 1f);
   public static float4 Positive = new(0.40f, 0.80f, 0.45f, 1f);

   public static float ContentPaddingPx => 8f * ImGuiHelper.InterfaceScale;
   public static float WindowBorderThicknessPx => 1f;
   public static uint HairlineU32 => 0xFF5A5A5Au;

   /// <summary>
   /// Applies the console's global alpha, which is opaque in the stand-in.
   /// </summary>
   public static uint ApplyAlpha(uint color) => color;

   /// <summary>
   /// Begins a window unless it is closed; a click on its Close control clears open and
   /// returns false. Size, flags, condition and compact are ignored.
   /// </summary>
   public static bool BeginWindow(
      ReadOnlySpan<char> id,
      ReadOnlySpan<char> title,
      ReadOnlySpan<char> tag,
      ref bool open,
      float2 defaultSize,
      ImGuiWindowFlags flags = ImGuiWindowFlags.None,
      ImGuiCond sizeCondition = ImGuiCond.FirstUseEver,
      bool compact = false)
   {
      if (!open)
      {
         return false;
      }
      ImGui.PushID(id.ToString());
      ImGui.Write($"== {title} [{tag}] ==");
      if (ImGui.Button("Close"))
      {
         open = false;
         ImGui.PopID();
         return false;
      }
      return true;
   }

   public static void EndWindow() => ImGui.PopID();

   public static void BeginBody()
   {
   }

   public static void EndBody()
   {
   }

   public static void PushWidgetStyle()
   {
   }

   public static void PopWidgetStyle()
   {
   }

   public static void BeginFooter()
   {
   }

   public static void EndFooter()
   {
   }

   public static void FooterStatus(ReadOnlySpan<char> text, bool pending = false) => ImGui.Write($"-- {text} --");
}

public static class ConsoleWidgets
{
   public static void RegionHeader(ReadOnlySpan<char> text) => ImGui.Write($"## {text}");

   public static void Rule()
   {
   }

   /// <summary>
   /// The value takes a format string, like ImGui's text.
   /// </summary>
   public static void Readout(ReadOnlySpan<char> label, ReadOnlySpan<char> value) =>
      ImGui.Write($"{label}: {ImGui.Unescape(value.ToString())}");

   public static bool Button(ReadOnlySpan<char> label) => ImGui.Button(label.ToString());

   public static bool PrimaryButton(ReadOnlySpan<char> label) => ImGui.Button(label.ToString());

   public static bool DangerButton(ReadOnlySpan<char> label) => ImGui.Button(label.ToString());

   public static bool PositiveButton(ReadOnlySpan<char> label) => ImGui.Button(label.ToString());
}

/// <summary>
/// A panel placed on a fixed screen; its size is a fraction (UV) of that screen.
/// </summary>
public abstract class GaugeCanvas
{
   static readonly float2 ScreenPixels = new(1920f, 1080f);
   const float MarginPixels = 16f;

   float2 _cachedMin;
   float2 _cachedSize;
   float2 _drawnMin;
   float2 _drawnSize;

   public UvReference Size { get; set; } = new(0f, 0f);

   /// <summary>
   /// Reloads the canvas's data; the stand-in has none beyond its size.
   /// </summary>
   public void OnDataLoad(Mod mod)
   {
   }

   /// <summary>
   /// Works out the pixel rectangle from the UV size, placed at the screen's top-left margin.
   /// </summary>
   public void CacheTransform()
   {
      float2 uv = Size.ToUv();
      _cachedMin = new(MarginPixels, MarginPixels);
      _cachedSize = new(uv.X * ScreenPixels.X, uv.Y * ScreenPixels.Y);
   }

   public float2 GetPixelsMin() => _cachedMin;

   public float2 GetPixelsSize() => _cachedSize;

   /// <summary>
   /// Sets the rectangle the canvas is drawn in.
   /// </summary>
   public void Update(float2 pixelsMin, float2 pixelsSize)
   {
      _drawnMin = pixelsMin;
      _drawnSize = pixelsSize;
   }

   /// <summary>
   /// The game redraws a dirty canvas; the stand-in draws it on every Draw.
   /// </summary>
   public void MarkDirty()
   {
   }

   /// <summary>
   /// The game's part of drawing the canvas: the hosted content in its rectangle.
   /// </summary>
   public void Draw() => DrawHostedContent(_drawnMin, _drawnSize);

   protected abstract void DrawHostedContent(float2 windowPosPixels, float2 windowSizePixels);
}

public sealed class UvReference
{
   readonly float2 _uv;

   public UvReference(float x, float y) => _uv = new(x, y);

   public bool Locked { get; set; }

   public float2 ToUv() => _uv;

   /// <summary>
   /// Resolves the reference against the loaded data; the stand-in's is already plain UV.
   /// </summary>
   public void OnDataLoad(Mod mod)
   {
   }
}
