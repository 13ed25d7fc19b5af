/*
 * The cardiovascular part of the simulation: head-level perfusion under a +Gz load, and the
 * baroreflex compensation that builds over several seconds and wins back part of the loss.
 */
using System;

namespace GEffectsLogic;

/// <summary>
/// Perfusion is 1 at rest and falls by PerfusionLossPerG for every G beyond 1 G plus the
/// headroom that compensation has not yet covered. A negative Gz pools no blood away from the
/// head, so it leaves perfusion at 1.
/// </summary>
public class PhysiologyModel
{
   /// <summary>
   /// Load beyond 1 G that the resting circulation absorbs with no loss of head-level pressure.
   /// </summary>
   const double HeadroomG = 0.5;
   const double PerfusionLossPerG = 0.2;
   /// <summary>
   /// The most the baroreflex (heart rate and vessel tone) can add to the tolerance.
   /// </summary>
   const double MaxCompensationG = 1.5;
   const double PerfusionTauSeconds = 1.5;
   const double CompensationOnsetTauSeconds = 5.0;
   const double CompensationDecayTauSeconds = 10.0;
   internal const double SettledTolerance = 1e-4;

   public double PerfusionLevel { get; private set; } = 1.0;
   internal double CompensationG { get; private set; }
   internal bool IsSettled { get; private set; } = true;

   internal void Step(double dt, double gz)
   {
      double excessG = Math.Max(0.0, gz - 1.0 - HeadroomG);
      double compensationTarget = Math.Min(excessG, MaxCompensationG);
      double compensationTau = compensationTarget > CompensationG
         ? CompensationOnsetTauSeconds
         : CompensationDecayTauSeconds;
      CompensationG = Relax(CompensationG, compensationTarget, compensationTau, dt);
      double perfusionTarget = Math.Clamp(1.0 - PerfusionLossPerG * (excessG - CompensationG), 0.0, 1.0);
      PerfusionLevel = Relax(PerfusionLevel, perfusionTarget, PerfusionTauSeconds, dt);
      IsSettled = Math.Abs(CompensationG - compensationTarget) < SettledTolerance &&
                  Math.Abs(PerfusionLevel - perfusionTarget) < SettledTolerance;
   }

   internal void Reset()
   {
      PerfusionLevel = 1.0;
      CompensationG = 0.0;
      IsSettled = true;
   }

   /// <summary>
   /// The exact solution of a first-order lag over dt, so the step size does not change where it
   /// settles.
   /// </summary>
   internal static double Relax(double value, double target, double tauSeconds, double dt) =>
      target + (value - target) * Math.Exp(-dt / tauSeconds);
}
