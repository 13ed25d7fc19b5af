/*
 * The mod's entry and shared state: one simulation instance per crew member (an EVA kitten's by
 * its vehicle Id), and the global and per-vessel switches for visual and physiological effects.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using KSA;

namespace KSAGEffects;

public static class KSAGEffects
{
   static readonly ConcurrentDictionary<string, bool> _vesselVisualEffects = new();
   static readonly ConcurrentDictionary<string, bool> _vesselPhysiologicalEffects = new();

   /// <summary>
   /// Keyed by crew name; a kitten on EVA is keyed by its vehicle Id.
   /// </summary>
   public static ConcurrentDictionary<string, KSAGEffectsLogicInstance> GEffectsInstances { get; } = new();

   public static bool GlobalVisualEffectsEnabled { get; set; } = true;
   public static bool GlobalPhysiologicalEffectsEnabled { get; set; } = true;

   /// <summary>
   /// A vessel is on until switched off, and a null id counts as on.
   /// </summary>
   public static bool IsVesselVisualEffectsEnabled(string vesselId) =>
      vesselId is null || _vesselVisualEffects.GetValueOrDefault(vesselId, true);

   public static void SetVesselVisualEffectsEnabled(string vesselId, bool enabled) =>
      _vesselVisualEffects[vesselId] = enabled;

   public static bool IsVesselPhysiologicalEffectsEnabled(string vesselId) =>
      vesselId is null || _vesselPhysiologicalEffects.GetValueOrDefault(vesselId, true);

   public static void SetVesselPhysiologicalEffectsEnabled(string vesselId, bool enabled) =>
      _vesselPhysiologicalEffects[vesselId] = enabled;

   public static bool AreVisualEffectsEnabled(string vesselId) =>
      GlobalVisualEffectsEnabled && IsVesselVisualEffectsEnabled(vesselId);

   public static bool ArePhysiologicalEffectsEnabled(string vesselId) =>
      GlobalPhysiologicalEffectsEnabled && IsVesselPhysiologicalEffectsEnabled(vesselId);

   public static KSAGEffectsLogicInstance GetLogicInstance(string id) =>
      GEffectsInstances.GetOrAdd(id, static key => new KSAGEffectsLogicInstance(key));

   /// <summary>
   /// A new list of the vessel's crew: the roster entries assigned to it and not killed in action,
   /// each instance looked up by name and given the vessel's Id.
   /// </summary>
   public static List<KSAGEffectsLogicInstance> GetVehicleInstances(Vehicle vehicle)
   {
      var instances = new List<KSAGEffectsLogicInstance>();
      foreach (KittenRosterEntryData entry in Universe.KittenRoster.Kittens)
      {
         if (!entry.Kia && entry.AssignedVehicleId == vehicle.Id)
         {
            KSAGEffectsLogicInstance instance = GetLogicInstance(entry.Name);
            instance.SetVesselId(vehicle.Id);
            instances.Add(instance);
         }
      }
      return instances;
   }
}
