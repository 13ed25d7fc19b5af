/*
 * The mod's shared state as its parts read it: the effect switches, the pending-input buffer and
 * the blur push-constant layout.
 */
using System.Runtime.InteropServices;
using KSAGEffects.Shaders;

namespace KSAGEffects.Tests;

/// <summary>
/// xUnit builds a new instance for each test and calls Dispose afterwards, so the static switches
/// this class turns off are back on before any other test reads them.
/// </summary>
public sealed class ModStateTests : System.IDisposable
{
   public void Dispose()
   {
      KSAGEffects.GlobalVisualEffectsEnabled = true;
      KSAGEffects.GlobalPhysiologicalEffectsEnabled = true;
      KSAGEffects.SetVesselVisualEffectsEnabled("Alpha", true);
      KSAGEffects.SetVesselPhysiologicalEffectsEnabled("Alpha", true);
   }

   [Fact]
   public void SwitchesTurnEffectsOffGloballyOrForOneVessel()
   {
      // The switches are keyed by vessel ID, so two instances on different vessels show which of
      // them a switch reaches.
      var onAlpha = new KSAGEffectsLogicInstance("Mira");
      var onBeta = new KSAGEffectsLogicInstance("Tove");
      onAlpha.SetVesselId("Alpha");
      onBeta.SetVesselId("Beta");

      KSAGEffects.SetVesselPhysiologicalEffectsEnabled("Alpha", false);
      KSAGEffects.SetVesselVisualEffectsEnabled("Alpha", false);
      Assert.False(onAlpha.PhysiologyEnabled);
      Assert.True(onBeta.PhysiologyEnabled);
      Assert.False(KSAGEffects.AreVisualEffectsEnabled("Alpha"));
      Assert.True(KSAGEffects.AreVisualEffectsEnabled("Beta"));

      // The global switches win over per-vessel ones: Beta's switches are still on, yet its
      // effects now read as off.
      KSAGEffects.GlobalPhysiologicalEffectsEnabled = false;
      KSAGEffects.GlobalVisualEffectsEnabled = false;
      Assert.False(onBeta.PhysiologyEnabled);
      Assert.False(KSAGEffects.AreVisualEffectsEnabled("Beta"));
   }

   [Fact]
   public void PendingInputIsTheTimeWeightedMeanWithGyAndGzInverted()
   {
      var instance = new KSAGEffectsLogicInstance("Mira");
      // Worked example: dt is 0.02 + 0.03 = 0.05; gx is (0.02·1 + 0.03·2) / 0.05 = 1.6; gy has the
      // same values and comes out as -1.6; gz is (0.02·-2 + 0.03·-4) / 0.05 = -3.2, turned into
      // 3.2.
      instance.AddPendingInput(0.02, 1, 1, -2, "Alpha");
      instance.AddPendingInput(0.03, 2, 2, -4, "Alpha");
      Assert.True(instance.TryTakePending(out double dt, out double gx, out double gy, out double gz));
      Assert.Equal(0.05, dt, 12);
      Assert.Equal(1.6, gx, 12);
      Assert.Equal(-1.6, gy, 12);
      Assert.Equal(3.2, gz, 12);
      // Taking the input empties the buffer, so a second take finds nothing.
      Assert.False(instance.TryTakePending(out _, out _, out _, out _));

      instance.AddPendingInput(0.02, 1, 1, -2, "Alpha");
      KSAGEffects.SetVesselPhysiologicalEffectsEnabled("Alpha", false);
      instance.AddPendingInput(0.02, 1, 1, -2, "Alpha");
      KSAGEffects.SetVesselPhysiologicalEffectsEnabled("Alpha", true);
      // The input added before physiology was switched off is not kept either, so nothing is there
      // once it is back on.
      Assert.False(instance.TryTakePending(out _, out _, out _, out _));
   }

   [Fact]
   public void BlurPushConstantsArePacked()
   {
      // The struct marshals to 88 bytes with Weights 4 bytes from its start, so whatever precedes
      // Weights fits in those 4 bytes.
      Assert.Equal(88, Marshal.SizeOf<GEffectsBlurPushConstantsBuffer>());
      Assert.Equal(4, (int)Marshal.OffsetOf<GEffectsBlurPushConstantsBuffer>("Weights"));
   }
}
