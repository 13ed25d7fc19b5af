/*
 * Stand-in for the game's ImGui binding (Brutal.ImGuiApi). It draws nothing: each text, readout,
 * button label and drawn text is written as one line to Transcript (silent unless set), and a
 * plain top-to-bottom layout gives each item its rectangle. The game's input comes in through
 * QueueClick and PressKeyChord and is taken by the next NewFrame; the clipboard text is kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Brutal.Numerics;

namespace Brutal.ImGuiApi;

public enum ImGuiChildFlags { None = 0 }

[Flags]
public enum ImGuiWindowFlags { None = 0, NoBackground = 1 << 7 }

public enum ImGuiCol { PlotHistogram = 40 }

[Flags]
public enum ImDrawFlags { None = 0 }

[Flags]
public enum ImGuiTableFlags { None = 0, Resizable = 1 << 0, Borders = 0xF << 7 }

[Flags]
public enum ImGuiTableColumnFlags { None = 0, WidthStretch = 1 << 3, WidthFixed = 1 << 4 }

public enum ImGuiCond { FirstUseEver = 4 }

/// <summary>
/// A key, or a key chord when a modifier flag is added to it.
/// </summary>
[Flags]
public enum ImGuiKey { None = 0, F7 = 578, F8 = 579, ModShift = 1 << 13 }

public readonly struct ImString
{
   public readonly string Value;

   public ImString(string value) => Value = value;

   public static implicit operator ImString(string value) => new(value);
}

public readonly record struct ImColor8(byte R, byte G, byte B, byte A);

public readonly struct ImDrawListPtr
{
   public void AddLine(ref float2 p1, ref float2 p2, uint color, float thickness)
   {
   }

   public void AddRectFilled(ref float2 min, ref float2 max, ImColor8 color, float rounding, ImDrawFlags flags)
   {
   }

   public void AddText(ref float2 position, ImColor8 color, string text) => ImGui.Emit(text);
}

public static class ImGui
{
   const float LineHeight = 20f;
   const float CharWidth = 7f;
   const float TextHeight = 14f;
   const float ItemSpacing = 4f;

   static readonly List<string> _idStack = new();
   static string? _queuedClick;
   static string? _frameClick;
   static ImGuiKey _queuedChord;
   static ImGuiKey _frameChord;
   static string _clipboard = string.Empty;
   static float _lineStartX;
   static float2 _cursor;
   static float2 _itemMin;
   static float2 _itemMax;

   /// <summary>
   /// Receives one line per text, readout, button label and drawn text; silent unless set.
   /// </summary>
   public static TextWriter Transcript { get; set; } = TextWriter.Null;

   /// <summary>
   /// Clicks, in the next frame, the first button whose ID path and label end with the text,
   /// e.g. "Mira/Disable".
   /// </summary>
   public static void QueueClick(string text) => _queuedClick = text;

   public static void PressKeyChord(ImGuiKey chord) => _queuedChord = chord;

   /// <summary>
   /// Starts a frame: the queued input becomes this frame's, and what no widget took is dropped.
   /// </summary>
   public static void NewFrame()
   {
      _frameClick = _queuedClick;
      _queuedClick = null;
      _frameChord = _queuedChord;
      _queuedChord = ImGuiKey.None;
      _idStack.Clear();
   }

   public static bool IsKeyChordPressed(ImGuiKey chord) => chord == _frameChord;

   public static void SetClipboardText(string text) => _clipboard = text;

   public static string GetClipboardText() => _clipboard;

   public static void PushID(string id) => _idStack.Add(id);

   public static void PopID() => _idStack.RemoveAt(_idStack.Count - 1);

   public static void Text(string text) => Write(Unescape(text));

   public static void TextWrapped(string text) => Write(Unescape(text));

   public static void TextDisabled(string text) => Write(Unescape(text));

   public static void TextColored(ref float4 color, string text) => Write(Unescape(text));

   public static void SameLine() => _cursor = new(_itemMax.X + ItemSpacing, _itemMin.Y);

   public static void AlignTextToFramePadding()
   {
   }

   public static void Spacing() => _cursor.Y += ItemSpacing;

   public static void SetCursorScreenPos(ref float2 position)
   {
      _cursor = position;
      _lineStartX = position.X;
   }

   public static bool BeginChild(ImString id, ref float2? size, ImGuiChildFlags childFlags, ImGuiWindowFlags windowFlags)
   {
      PushID(id.Value);
      return true;
   }

   public static void EndChild() => PopID();

   public static ImDrawListPtr GetWindowDrawList() => default;

   public static void SetNextWindowSizeConstraints(ref float2 sizeMin, ref float2 sizeMax, Delegate? customCallback, nint customCallbackData)
   {
   }

   public static void PushStyleColor(ImGuiCol index, ref float4 color)
   {
   }

   public static void PopStyleColor(int count)
   {
   }

   public static void ProgressBar(float fraction, ref float2? size, string overlay) =>
      Place(new(size?.X ?? 200f, LineHeight));

   public static float2 CalcTextSize(string text, bool hideTextAfterDoubleHash, float wrapWidth) =>
      new(text.Length * CharWidth, TextHeight);

   public static float2 GetItemRectMin() => _itemMin;

   public static float2 GetItemRectMax() => _itemMax;

   public static bool BeginTable(string id, int columns, ImGuiTableFlags flags) => true;

   public static void TableSetupColumn(string label, ImGuiTableColumnFlags flags = ImGuiTableColumnFlags.None, float width = 0f)
   {
   }

   public static void TableHeadersRow()
   {
   }

   public static void TableNextRow()
   {
   }

   public static void TableNextColumn()
   {
   }

   public static void EndTable()
   {
   }

   /// <summary>
   /// A button item: its label goes to the transcript in brackets, and it reports the frame's
   /// queued click when its ID path and label end with the click's text.
   /// </summary>
   internal static bool Button(string label)
   {
      Write("[" + label + "]");
      string path = "/" + string.Join("/", [.. _idStack, label]);
      if (_frameClick is null || !path.EndsWith("/" + _frameClick, StringComparison.Ordinal))
      {
         return false;
      }
      _frameClick = null;
      return true;
   }

   /// <summary>
   /// Writes a line to the transcript and places it as an item.
   /// </summary>
   internal static void Write(string line)
   {
      Emit(line);
      Place(new(line.Length * CharWidth, LineHeight));
   }

   internal static void Emit(string line) => Transcript.WriteLine(line);

   static void Place(float2 size)
   {
      _itemMin = _cursor;
      _itemMax = new(_cursor.X + size.X, _cursor.Y + size.Y);
      _cursor = new(_lineStartX, _itemMax.Y + ItemSpacing);
   }

   /// <summary>
   /// The text widgets take a format string; "%%" is the only escape the mod uses.
   /// </summary>
   internal static string Unescape(string text) => text.Replace("%%", "%");
}
