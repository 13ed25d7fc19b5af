/*
 * Plays the game's part for the tests, as the example host does: a system of vessels with their
 * roster, seated kittens, and the mod loaded once for the whole test run.
 */
using System.IO;
using System.Numerics;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA;
using RenderCore;
using RenderCore.Animation;

namespace KSAGEffects.Tests;

internal static class TestGame
{
   internal const int Head = 1;
   internal const int LeftEye = 2;
   internal static readonly float4x4[] BindPose =
   {
      Matrix4x4.CreateTranslation(0f, 0.50f, 0f),
      Matrix4x4.CreateTranslation(0f, 0.62f, 0f),
      Matrix4x4.CreateTranslation(0.03f, 0.66f, 0.08f),
      Matrix4x4.CreateTranslation(-0.03f, 0.66f, 0.08f),
   };

   static TestGame() => KSAGEffects.OnLoad();

   /// <summary>
   /// Starts afresh with these vessels and crews, every switch on, the first vessel controlled.
   /// </summary>
   internal static void Start(params (Vehicle Vehicle, string[] Crew)[] vessels)
   {
      KSAGEffects.GEffectsInstances.Clear();
      KSAGEffects.GlobalVisualEffectsEnabled = true;
      KSAGEffects.GlobalPhysiologicalEffectsEnabled = true;
      Universe.KittenRoster.Kittens.Clear();
      Universe.CurrentSystem = new CelestialSystem();
      Universe.ControlledVehicle = vessels[0].Vehicle;
      foreach ((Vehicle vehicle, string[] crew) in vessels)
      {
         Universe.CurrentSystem.All.Add(vehicle);
         KSAGEffects.SetVesselVisualEffectsEnabled(vehicle.Id, true);
         KSAGEffects.SetVesselPhysiologicalEffectsEnabled(vehicle.Id, true);
         foreach (string kitten in crew)
         {
            Universe.KittenRoster.Kittens.Add(new KittenRosterEntryData(kitten) { AssignedVehicleId = vehicle.Id });
         }
      }
   }

   internal static (IVASeat Seat, Skeleton Skeleton, CatConditionAnim Condition) NewSeat(string kitten)
   {
      var skeleton = new Skeleton(new[] { "Neck_M", "Head_M", "Eye_L", "Eye_R" }, BindPose);
      var condition = new CatConditionAnim();
      var eyes = new CatEyeAnim(new CharacterAvatar(new AvatarCore(Head, LeftEye, 3)));
      var seat = new IVASeat(new KittenRenderable(skeleton, condition, eyes)) { AssignedKittenHash = KeyHash.Make(kitten) };
      return (seat, skeleton, condition);
   }

   /// <summary>
   /// One GUI frame with this input; returns its transcript.
   /// </summary>
   internal static string Frame(string? click = null, ImGuiKey key = ImGuiKey.None)
   {
      if (click is not null)
      {
         ImGui.QueueClick(click);
      }
      ImGui.PressKeyChord(key);
      var transcript = new StringWriter();
      ImGui.Transcript = transcript;
      ImGui.NewFrame();
      KSAGEffects.OnGui();
      ImGui.Transcript = TextWriter.Null;
      return transcript.ToString();
   }
}
