/*
 * The shared G-effects simulation for one crew member. Update advances it in substeps of at most
 * 20 ms, so one long step ends where many short ones do: the cardiovascular model gives head-level
 * perfusion, brain oxygen follows perfusion, and consciousness follows brain oxygen. Falling below
 * the G-LOC threshold knocks the member out for an incapacitation drawn from the random source;
 * minutes of brain oxygen near zero are fatal, and a dead member changes no more until Reset.
 */
using System;
using System.Globalization;
using System.Text;
using GEffectsLogic.Logging;

namespace GEffectsLogic;

/// <summary>
/// Inputs are in G, body axes, with +Gz driving blood toward the feet (the blackout side) and
/// -Gz toward the head (the redout side). Levels rest at 1 (perfusion, brain oxygen,
/// consciousness) or 0 (the visual levels).
/// </summary>
public class GEffectsLogicInstance
{
   const double MaxSubstepSeconds = 0.02;
   const double BrainO2TauSeconds = 4.0;
   const double ConsciousnessFallTauSeconds = 0.5;
   /// <summary>
   /// The slower climb after waking: the relative incapacitation that follows G-LOC.
   /// </summary>
   const double ConsciousnessRiseTauSeconds = 3.0;
   const double RedoutTauSeconds = 1.0;
   /// <summary>
   /// Brain oxygen below which consciousness is lost, and at or above which it is full.
   /// </summary>
   const double GLocBrainO2 = 0.4;
   const double FullConsciousnessBrainO2 = 0.9;
   const double MinIncapacitationSeconds = 10.0;
   const double IncapacitationSpreadSeconds = 10.0;
   const double LethalBrainO2 = 0.05;
   const double LethalHypoxiaSeconds = 180.0;

   readonly Random _random;
   double _incapacitationRemaining;
   double _hypoxiaSeconds;

   /// <param name="physModel">The cardiovascular model; null makes a new default one.</param>
   /// <param name="random">Draws the incapacitation time; null uses Random.Shared.</param>
   public GEffectsLogicInstance(PhysiologyModel? physModel, Random? random)
   {
      PhysModel = physModel ?? new PhysiologyModel();
      _random = random ?? Random.Shared;
      ResetState();
   }

   public PhysiologyModel PhysModel { get; }
   public double BrainO2 { get; private set; }
   public double ConsciousnessLevel { get; private set; }
   public bool IsUnconscious { get; private set; }
   public bool IsDead { get; private set; }
   /// <summary>
   /// True when every state value has settled on the value the current load holds it at.
   /// </summary>
   public bool IsStable { get; private set; }
   /// <summary>
   /// Simulated seconds since construction or the last Reset.
   /// </summary>
   public double Time { get; private set; }
   public double LastGx { get; private set; }
   public double LastGy { get; private set; }
   public double LastGz { get; private set; }
   public double VisualRedoutLevel { get; private set; }

   public double VisualGrayscaleLevel => Fade(PhysModel.PerfusionLevel, 0.9, 0.5);
   public double VisualTunnelVisionLevel => Fade(PhysModel.PerfusionLevel, 0.75, 0.3);
   public double VisualBlurLevel => Math.Max(Fade(PhysModel.PerfusionLevel, 0.5, 0.15), VisualLoCLevel);
   public double VisualFilmGrainLevel => Fade(BrainO2, 0.9, 0.4);
   public double VisualLoCLevel => 1.0 - ConsciousnessLevel;

   public virtual void Update(double deltaTime, double currentGx, double currentGy, double currentGz)
   {
      if (IsDead || deltaTime <= 0)
      {
         return;
      }

      LastGx = currentGx;
      LastGy = currentGy;
      LastGz = currentGz;
      // The small allowance keeps a step of exactly n substeps from being split into n + 1.
      int substeps = Math.Max(1, (int)Math.Ceiling(deltaTime / MaxSubstepSeconds - 1e-9));
      double dt = deltaTime / substeps;
      for (int i = 0; i < substeps && !IsDead; i++)
      {
         Step(dt, currentGz);
      }
   }

   void Step(double dt, double gz)
   {
      Time += dt;
      PhysModel.Step(dt, gz);
      double perfusion = PhysModel.PerfusionLevel;
      BrainO2 = PhysiologyModel.Relax(BrainO2, perfusion, BrainO2TauSeconds, dt);
      double redoutTarget = Math.Clamp((-gz - 1.0) / 2.0, 0.0, 1.0);
      VisualRedoutLevel = PhysiologyModel.Relax(VisualRedoutLevel, redoutTarget, RedoutTauSeconds, dt);

      if (IsUnconscious)
      {
         // The incapacitation only runs down once the brain is supplied again.
         if (BrainO2 >= GLocBrainO2)
         {
            _incapacitationRemaining -= dt;
         }
         if (_incapacitationRemaining <= 0)
         {
            IsUnconscious = false;
            Logger.Log(FormattableString.Invariant($"regained consciousness at {Time:F2} s"), this);
         }
      }
      else if (BrainO2 < GLocBrainO2)
      {
         IsUnconscious = true;
         ConsciousnessLevel = 0;
         _incapacitationRemaining = MinIncapacitationSeconds + IncapacitationSpreadSeconds * _random.NextDouble();
         Logger.Log(FormattableString.Invariant($"G-LOC at {Time:F2} s"), this);
      }

      double consciousnessTarget = IsUnconscious ? 0.0 : 1.0 - Fade(BrainO2, FullConsciousnessBrainO2, GLocBrainO2);
      double consciousnessTau = consciousnessTarget > ConsciousnessLevel
         ? ConsciousnessRiseTauSeconds
         : ConsciousnessFallTauSeconds;
      ConsciousnessLevel = PhysiologyModel.Relax(ConsciousnessLevel, consciousnessTarget, consciousnessTau, dt);

      _hypoxiaSeconds = BrainO2 < LethalBrainO2 ? _hypoxiaSeconds + dt : 0.0;
      if (_hypoxiaSeconds >= LethalHypoxiaSeconds)
      {
         IsDead = true;
         IsUnconscious = true;
         ConsciousnessLevel = 0;
         Logger.Log(FormattableString.Invariant($"died of cerebral hypoxia at {Time:F2} s"), this);
      }

      const double tolerance = PhysiologyModel.SettledTolerance;
      IsStable = IsDead || (!IsUnconscious && PhysModel.IsSettled &&
         Math.Abs(BrainO2 - perfusion) < tolerance &&
         Math.Abs(VisualRedoutLevel - redoutTarget) < tolerance &&
         Math.Abs(ConsciousnessLevel - consciousnessTarget) < tolerance);
   }

   public virtual void Reset()
   {
      ResetState();
   }

   void ResetState()
   {
      PhysModel.Reset();
      BrainO2 = 1.0;
      ConsciousnessLevel = 1.0;
      IsUnconscious = false;
      IsDead = false;
      IsStable = true;
      Time = 0;
      LastGx = LastGy = LastGz = 0;
      VisualRedoutLevel = 0;
      _incapacitationRemaining = 0;
      _hypoxiaSeconds = 0;
   }

   /// <summary>
   /// A GEffectsLogicInstance line, then one Key=Value line per reading, in the invariant
   /// culture.
   /// </summary>
   public string CreateDiagnosticDump()
   {
      var dump = new StringBuilder();
      dump.AppendLine("GEffectsLogicInstance");
      void Line(string key, object value) =>
         dump.Append(key).Append('=').AppendLine(Convert.ToString(value, CultureInfo.InvariantCulture));
      Line(nameof(Time), Time);
      Line(nameof(LastGx), LastGx);
      Line(nameof(LastGy), LastGy);
      Line(nameof(LastGz), LastGz);
      Line(nameof(PhysModel.PerfusionLevel), PhysModel.PerfusionLevel);
      Line("CompensationG", PhysModel.CompensationG);
      Line(nameof(BrainO2), BrainO2);
      Line(nameof(ConsciousnessLevel), ConsciousnessLevel);
      Line(nameof(IsUnconscious), IsUnconscious);
      Line("IncapacitationRemaining", Math.Max(0.0, _incapacitationRemaining));
      Line("HypoxiaSeconds", _hypoxiaSeconds);
      Line(nameof(IsDead), IsDead);
      Line(nameof(IsStable), IsStable);
      Line(nameof(VisualTunnelVisionLevel), VisualTunnelVisionLevel);
      Line(nameof(VisualRedoutLevel), VisualRedoutLevel);
      Line(nameof(VisualGrayscaleLevel), VisualGrayscaleLevel);
      Line(nameof(VisualBlurLevel), VisualBlurLevel);
      Line(nameof(VisualFilmGrainLevel), VisualFilmGrainLevel);
      Line(nameof(VisualLoCLevel), VisualLoCLevel);
      return dump.ToString();
   }

   /// <summary>
   /// 0 at or above start, 1 at or below end, linear between.
   /// </summary>
   static double Fade(double value, double start, double end) =>
      Math.Clamp((start - value) / (start - end), 0.0, 1.0);
}
