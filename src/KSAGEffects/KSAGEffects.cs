/*
 * The mod's entry and shared state: one simulation instance per crew member (an EVA kitten's by
 * its vehicle Id), and the global and per-vessel switches for visual and physiological effects.
 * The game calls OnLoad once, then OnUpdate every frame: each vessel of the current system feeds
 * its crew its body-axis load in G, and the scheduler runs the buffered updates as one wave.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using KSA;
using KSAGEffects.Ui;

namespace KSAGEffects;

public static class KSAGEffects
{
   const double StandardGravity = 9.80665;

   /// <summary>
   /// Reused every frame; the scheduler takes what it needs from it before returning.
   /// </summary>
   static readonly List<KSAGEffectsLogicInstance> _touchedInstances = new();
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

   internal static GEffectsPlayerUi PlayerUi { get; private set; }
   internal static GEffectsCanvas Canvas { get; private set; }
   internal static GEffectsDebugUi DebugUi { get; private set; }

   /// <summary>
   /// Applies the seated-crew pose patches and creates the crew panel, its canvas and the
   /// diagnostics window.
   /// </summary>
   public static void OnLoad()
   {
      new Harmony("KSAGEffects").PatchAll(typeof(KSAGEffects).Assembly);
      PlayerUi = new GEffectsPlayerUi();
      Canvas = new GEffectsCanvas(PlayerUi);
      Canvas.SetSizeUv(GEffectsPlayerUi.SizeUvXCollapsed, GEffectsPlayerUi.SizeUvY);
      DebugUi = new GEffectsDebugUi();
   }

   public static void OnUpdate(double dt)
   {
      _touchedInstances.Clear();
      foreach (Vehicle vehicle in Universe.CurrentSystem?.All.OfType<Vehicle>() ?? Enumerable.Empty<Vehicle>())
      {
         var a = vehicle.BodyAcceleration;
         foreach (KSAGEffectsLogicInstance instance in GetCrew(vehicle))
         {
            // A kitten on EVA feels its suit's thrusters directly, so its input is smoothed.
            instance.AddPendingInput(dt, a.X / StandardGravity, a.Y / StandardGravity, a.Z / StandardGravity,
               vehicle.Id, smoothInputs: vehicle is KittenEva);
            _touchedInstances.Add(instance);
         }
      }
      GEffectsScheduler.Dispatch(_touchedInstances);
   }

   /// <summary>
   /// The vessel's crew, and for a kitten on EVA its own instance, keyed by the vehicle Id.
   /// </summary>
   static List<KSAGEffectsLogicInstance> GetCrew(Vehicle vehicle)
   {
      List<KSAGEffectsLogicInstance> crew = GetVehicleInstances(vehicle);
      if (vehicle is KittenEva)
      {
         crew.Add(GetLogicInstance(vehicle.Id));
      }
      return crew;
   }
}
