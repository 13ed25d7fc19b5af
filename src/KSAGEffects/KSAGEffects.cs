/*
 * The mod's entry and shared state: one simulation instance per crew member (an EVA kitten's by
 * its vehicle Id), and the global and per-vessel switches for visual and physiological effects.
 * The game calls OnLoad once, then OnUpdate every frame: each vessel of the current system feeds
 * its crew its body-axis load in G, and the scheduler runs the buffered updates as one wave.
 * OnGui draws the crew panel, detail windows and diagnostics, and writes the blur push constants.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Brutal.ImGuiApi;
using HarmonyLib;
using KSA;
using KSAGEffects.Shaders;
using KSAGEffects.Ui;

namespace KSAGEffects;

public static class KSAGEffects
{
   const double StandardGravity = 9.80665;
   /// <summary>
   /// The widest blur, in taps each side of the centre: the push constants hold 21 weights.
   /// </summary>
   const int MaxBlurRadius = 20;
   static readonly KeyHash BlurPushConstantsHash = KeyHash.Make("GEffectsBlurPushConstantsBufferAsset");
   static bool _crewPanelShown;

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

   /// <summary>
   /// F7 shows or hides the crew panel, Shift+F7 shows it with details, F8 opens or closes the
   /// diagnostics. The controlled vessel's crew goes to the player UI every frame, as its detail
   /// windows stay up while the panel is hidden; its first member is the main view, whose blur
   /// the push constants carry.
   /// </summary>
   public static void OnGui()
   {
      if (ImGui.IsKeyChordPressed(ImGuiKey.ModShift | ImGuiKey.F7))
      {
         PlayerUi.OpenExpanded();
         _crewPanelShown = true;
      }
      else if (ImGui.IsKeyChordPressed(ImGuiKey.F7))
      {
         _crewPanelShown = !_crewPanelShown;
      }
      if (ImGui.IsKeyChordPressed(ImGuiKey.F8))
      {
         DebugUi.IsOpen = !DebugUi.IsOpen;
      }

      Vehicle controlled = Universe.ControlledVehicle;
      List<KSAGEffectsLogicInstance> crew = controlled is null ? new() : GetCrew(controlled);
      KSAGEffectsLogicInstance mainView = crew.FirstOrDefault();
      string message = controlled is null ? "No vessel is controlled."
         : mainView is null ? $"{controlled.Id} has no crew."
         : $"Viewing stats for {controlled.Id}.";
      List<Vehicle> vehicles = Universe.CurrentSystem?.All.OfType<Vehicle>().ToList() ?? new();
      PlayerUi.Draw(mainView, message, crew, vehicles, controlled);
      if (_crewPanelShown)
      {
         Canvas.Draw();
      }
      DebugUi.Draw();
      WriteBlurPushConstants(mainView);
   }

   /// <summary>
   /// Radius from the main view's blur level (0 while its own or its vessel's visual effects are
   /// off), then Weights[0..Radius] as a one-sided Gaussian that sums to 1 with the centre counted
   /// once and every other tap twice; the weights past the radius are zero.
   /// </summary>
   static unsafe void WriteBlurPushConstants(KSAGEffectsLogicInstance mainView)
   {
      if (GEffectsBlurPushConstantsBuffer.LookupSpan is not { } lookup)
      {
         return;
      }
      Span<GEffectsBlurPushConstantsBuffer> buffer = lookup(BlurPushConstantsHash);
      if (buffer.IsEmpty)
      {
         return;
      }

      ref GEffectsBlurPushConstantsBuffer constants = ref buffer[0];
      bool visible = mainView is not null && mainView.VisualEffectsEnabled && AreVisualEffectsEnabled(mainView.VesselId);
      int radius = visible ? (int)Math.Round(mainView.VisualBlurLevel * MaxBlurRadius) : 0;
      double sigma = Math.Max(radius / 2.0, 1.0);
      double sum = 0;
      for (int tap = 0; tap <= MaxBlurRadius; tap++)
      {
         double weight = tap <= radius ? Math.Exp(-tap * tap / (2 * sigma * sigma)) : 0;
         constants.Weights[tap] = (float)weight;
         sum += tap == 0 ? weight : 2 * weight;
      }
      for (int tap = 0; tap <= radius; tap++)
      {
         constants.Weights[tap] /= (float)sum;
      }
      constants.Radius = radius;
   }
}
