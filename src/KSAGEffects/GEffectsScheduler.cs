/*
 * Gathers each touched instance's pending update into a list and runs the whole list on a
 * background task as a parallel loop. A call returns at once while the previous wave is still
 * running. Exceptions from a single update are caught and logged inside the loop, so one kitten's
 * failure does not stop the others.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Brutal.Logging;
using KSA;

namespace KSAGEffects;

/// <summary>
/// Runs the pending per-kitten G-effect updates as one background wave. A new wave
/// starts only after the previous one has completed, and a faulted wave is logged once.
/// </summary>
internal static class GEffectsScheduler
{
   readonly record struct PendingUpdate(KSAGEffectsLogicInstance Instance, double Dt, double Gx, double Gy, double Gz);

   static Task? _activeTask;
   static readonly List<PendingUpdate> _items = new(64);
   static bool _faultLogged;

   internal static void Dispatch(List<KSAGEffectsLogicInstance> touchedInstances)
   {
      // Nothing is taken from the instances while a wave is running, so a busy tick leaves the
      // pending data in place.
      if (_activeTask is { IsCompleted: false })
      {
         return;
      }
      if (_activeTask is { IsFaulted: true } && !_faultLogged)
      {
         _faultLogged = true;
         DefaultCategory.Log.Error($"G-effects update wave failed: {_activeTask.Exception}");
      }
      // The flag is cleared only when the last wave did not fault, so a run of faulted waves logs
      // once rather than once per wave.
      if (_activeTask is not { IsFaulted: true })
      {
         _faultLogged = false;
      }

      // The list is shared with the previous wave's worker, and clearing it is only reached after
      // that wave has completed.
      _items.Clear();
      foreach (var instance in touchedInstances)
      {
         if (instance.TryTakePending(
            out var dt,
            out var gx,
            out var gy,
            out var gz))
         {
            _items.Add(new(instance, dt, gx, gy, gz));
         }
      }
      if (_items.Count == 0)
      {
         return;
      }

      var items = _items;
      // Capture the pending list, not the reusable touched-vehicle list. The owner
      // clears next tick's snapshot after this one has returned; the worker must not
      // race that reset.
      _activeTask = Task.Run(() => Parallel.ForEach(
         items,
         new ParallelOptions { MaxDegreeOfParallelism = JobSystems.VehicleWorkerPool?.WorkerCount ?? 4 }, update =>
         {
            try
            {
               update.Instance.Update(update.Dt, update.Gx, update.Gy, update.Gz);
            }
            catch (System.Exception ex)
            {
               DefaultCategory.Log.Error(
                  $"G-effects update failed for {update.Instance.KittenId}: {ex}");
            }
         }));
   }
}
