/*
 * The crew panel, detail windows, diagnostics and blur push constants, driven through OnGui with
 * the stand-in's keys and clicks. The UIs live for the whole run, so each test brings them to
 * the state it needs first.
 */
using System.Linq;
using System.Runtime.InteropServices;
using Brutal.ImGuiApi;
using KSA;
using KSAGEffects.Shaders;
using KSAGEffects.Ui;

namespace KSAGEffects.Tests;

public class GuiTests
{
   /// <summary>
   /// The mod's blur push constants land here: LookupSpan hands out this field as a one-element
   /// span, and Radius reads it back after each frame.
   /// </summary>
   static GEffectsBlurPushConstantsBuffer _blur;

   /// <summary>
   /// Pairs both axes in one tuple so that a single Assert.Equal checks width and height together.
   /// </summary>
   static (float X, float Y) CanvasUv() => (KSAGEffects.Canvas.Size.ToUv().X, KSAGEffects.Canvas.Size.ToUv().Y);

   [Fact]
   public void CanvasResizesWithDetailsAndRosterAndRosterOpensADetailWindow()
   {
      TestGame.Start((new Vehicle("Orca"), new[] { "Mira", "Tove" }));
      TestGame.Frame(key: ImGuiKey.ModShift | ImGuiKey.F7);
      Assert.Equal(GEffectsPlayerUi.SizeUvYDetails, CanvasUv().Y);
      if (TestGame.Frame().Contains("[Hide crew]"))
      {
         TestGame.Frame("Hide crew");
      }
      TestGame.Frame("Hide details");
      Assert.Equal((GEffectsPlayerUi.SizeUvXCollapsed, GEffectsPlayerUi.SizeUvY), CanvasUv());

      TestGame.Frame("Show crew");
      Assert.Equal((GEffectsPlayerUi.SizeUvXExpanded, GEffectsPlayerUi.SizeUvYCrew), CanvasUv());
      TestGame.Frame("Tove");
      Assert.Contains("== Tove [GFX] ==", TestGame.Frame());
      // The click matches only a Disable button under the ID "Tove", so Mira's window, if open, is
      // untouched.
      TestGame.Frame("Tove/Disable");
      Assert.False(KSAGEffects.GEffectsInstances["Tove"].Enabled);
      Assert.True(KSAGEffects.GEffectsInstances["Mira"].Enabled);
   }

   [Fact]
   public void StatusPaneShowsAnotherVesselAndFlipsItsSwitches()
   {
      TestGame.Start((new Vehicle("Wren"), new[] { "Mira" }), (new Vehicle("Lark"), new[] { "Bram" }));
      TestGame.Frame(key: ImGuiKey.ModShift | ImGuiKey.F7);
      TestGame.Frame("Next >");
      string transcript = TestGame.Frame();
      Assert.Contains("Viewing stats for Lark; this vessel is not controlled.", transcript);
      Assert.Contains("Crew member: Bram", transcript);

      TestGame.Frame("This vessel's physiological effects: On");
      Assert.False(KSAGEffects.IsVesselPhysiologicalEffectsEnabled("Lark"));
      Assert.True(KSAGEffects.IsVesselPhysiologicalEffectsEnabled("Wren"));
      TestGame.Frame("Global visual effects: On");
      Assert.False(KSAGEffects.GlobalVisualEffectsEnabled);
   }

   [Fact]
   public void DiagnosticsCopiesTheSelectedMembersDump()
   {
      TestGame.Start((new Vehicle("Orca"), new[] { "Mira", "Tove" }));
      // The window may still be open from an earlier test, so F8 is pressed only when it is
      // closed.
      if (!KSAGEffects.DebugUi.IsOpen)
      {
         TestGame.Frame(key: ImGuiKey.F8);
      }
      TestGame.Frame("KSAGEffectsDiagnostics/Tove/Tove");
      string transcript = TestGame.Frame("Copy diagnostics");
      Assert.Contains("-- Diagnostics copied for Tove. --", transcript);
      string dump = ImGui.GetClipboardText();
      Assert.Contains("KittenId=Tove", dump);
      Assert.Contains("GEffectsLogicInstance", dump);
   }

   [Fact]
   public unsafe void BlurGrowsWithTheBlurLevelAndStopsWithVisualEffectsOff()
   {
      var orca = new Vehicle("Orca");
      TestGame.Start((orca, new[] { "Mira" }));
      GEffectsBlurPushConstantsBuffer.LookupSpan = _ => MemoryMarshal.CreateSpan(ref _blur, 1);
      var mira = KSAGEffects.GetVehicleInstances(orca).Single();
      // Advances Mira at 7 G, draws one frame and checks the kernel: the centre weight plus twice
      // each side tap must sum to 1, and the first weight past the radius must be zero when the
      // radius is below 20.
      int Radius(double seconds)
      {
         mira.Update(seconds, 0, 0, 7);
         TestGame.Frame();
         float sum = _blur.Weights[0];
         for (int tap = 1; tap <= _blur.Radius; tap++)
         {
            sum += 2 * _blur.Weights[tap];
         }
         Assert.Equal(1f, sum, 4);
         Assert.Equal(0f, _blur.Radius < 20 ? _blur.Weights[_blur.Radius + 1] : 0f);
         return _blur.Radius;
      }

      // With no time run yet there is no blur, so the radius is 0 and the centre weight carries
      // the whole sum.
      Assert.Equal(0, Radius(0));
      int partial = Radius(1.5);
      Assert.InRange(partial, 1, 19);
      Assert.True(Radius(6) > partial);
      // Mira's state stays as it was after 7.5 s at 7 G, but Radius(0) adds no time, so the zero
      // radius comes from the switch alone.
      KSAGEffects.SetVesselVisualEffectsEnabled("Orca", false);
      Assert.Equal(0, Radius(0));
      // Cleared so that no later test writes into this test's buffer.
      GEffectsBlurPushConstantsBuffer.LookupSpan = null!;
   }
}
