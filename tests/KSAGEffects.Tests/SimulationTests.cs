/*
 * The simulation's rules: G-LOC and waking, compensation at moderate load, redout, step-size
 * independence, Reset and death.
 */
using System;
using GEffectsLogic;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KSAGEffects.Tests;

public class SimulationTests
{
   /// <summary>
   /// A fixed seed makes each run repeat exactly.
   /// </summary>
   static GEffectsLogicInstance NewInstance() => new(null, new Random(7));

   /// <summary>
   /// Fixed 0.02 s steps, rounded to a whole count: 8 s gives 400 steps.
   /// </summary>
   static void Run(GEffectsLogicInstance instance, double seconds, double gz)
   {
      for (int i = 0; i < (int)Math.Round(seconds / 0.02); i++)
      {
         instance.Update(0.02, 0, 0, gz);
      }
   }

   /// <summary>
   /// Through the mod's instance, as the mod joins the simulation: its Gz input is inverted, so
   /// -7 is the blackout side.
   /// </summary>
   [Fact]
   public void SustainedSevenGKnocksOutAndOneGLetsItWakeLater()
   {
      var instance = new KSAGEffectsLogicInstance("Mira");
      double tunnelVisionBefore = 0;
      // Each step goes through the pending-input buffer as the mod feeds it; the 15 s cap stops
      // the loop if knockout never comes.
      while (!instance.IsUnconscious && instance.Time < 15)
      {
         // Read before the step, so after the loop it holds the level on the last step before
         // knockout.
         tunnelVisionBefore = instance.VisualTunnelVisionLevel;
         instance.AddPendingInput(0.02, 0, 0, -7, "Vessel");
         instance.TryTakePending(out double dt, out double gx, out double gy, out double gz);
         instance.Update(dt, gx, gy, gz);
      }
      // Knockout between 4 and 12 s shows that it takes sustained load, not just the onset of 7 G.
      Assert.InRange(instance.Time, 4, 12);
      Assert.True(tunnelVisionBefore > 0.5);

      // Recovery at 1 G is slow: still out after 8 s, awake with consciousness above 0.65 after 30
      // more.
      Run(instance, 8, 1);
      Assert.True(instance.IsUnconscious);
      Run(instance, 30, 1);
      Assert.False(instance.IsUnconscious);
      Assert.True(instance.ConsciousnessLevel > 0.65);
   }

   [Fact]
   public void ThreeGNeverKnocksOutAndSymptomsEase()
   {
      var instance = NewInstance();
      Run(instance, 3, 3);
      double early = instance.VisualGrayscaleLevel;
      Run(instance, 30, 3);
      Assert.False(instance.IsUnconscious);
      Assert.True(early > 0.1);
      // Symptoms easing to under half of the 3 s reading while the load holds is the compensation
      // under test.
      Assert.True(instance.VisualGrayscaleLevel < early / 2);
   }

   [Fact]
   public void NegativeThreeGGivesRedoutAndNoBlackout()
   {
      var instance = NewInstance();
      Run(instance, 10, -3);
      Assert.True(instance.VisualRedoutLevel > 0.9);
      // Negative load drives only redout, so tunnel vision stays exactly zero.
      Assert.Equal(0, instance.VisualTunnelVisionLevel);
      Assert.False(instance.IsUnconscious);
   }

   [Fact]
   public void OneLongStepEndsWhereManyShortOnesEnd()
   {
      var oneStep = NewInstance();
      var manySteps = NewInstance();
      // One 10 s step against 500 steps of 0.02 s; agreement to 9 decimals shows that the result
      // does not depend on step size.
      oneStep.Update(10, 0, 0, 7);
      Run(manySteps, 10, 7);
      Assert.Equal(manySteps.Time, oneStep.Time, 9);
      Assert.Equal(manySteps.BrainO2, oneStep.BrainO2, 9);
      Assert.Equal(manySteps.PhysModel.PerfusionLevel, oneStep.PhysModel.PerfusionLevel, 9);
      Assert.Equal(manySteps.ConsciousnessLevel, oneStep.ConsciousnessLevel, 9);
      Assert.Equal(manySteps.IsUnconscious, oneStep.IsUnconscious);
   }

   [Fact]
   public void ResetBringsEveryReadingBackToRest()
   {
      var rested = NewInstance();
      var instance = NewInstance();
      // Lateral and negative loads as well, so the dump differs in many readings before Reset.
      instance.Update(8, 1, 2, 7);
      instance.Update(4, 0, 0, -3);
      Assert.NotEqual(rested.CreateDiagnosticDump(), instance.CreateDiagnosticDump());
      instance.Reset();
      Assert.Equal(rested.CreateDiagnosticDump(), instance.CreateDiagnosticDump());
   }

   [Fact]
   public void AfterDeathNothingChanges()
   {
      var instance = NewInstance();
      // Ten minutes at 12 G is enough to kill; a minute at 1 G afterwards leaves even the dump's
      // time unchanged.
      instance.Update(600, 0, 0, 12);
      Assert.True(instance.IsDead);
      string dump = instance.CreateDiagnosticDump();
      instance.Update(60, 0, 0, 1);
      Assert.Equal(dump, instance.CreateDiagnosticDump());
   }
}
