/*
 * Example host: plays the game's part around the mod and no more. It builds a system with a
 * crewed vessel (Orca: Mira and Tove seated), a second vessel (Pike: Bram) and a kitten on EVA
 * (Sela), binds the blur shader's push constants to a buffer, calls OnLoad, runs its arguments as
 * steps in order, and prints the crew's readings, the seats' poses and the blur at the end.
 *
 *   control=ID      the controlled vessel
 *   g=X,Y,Z         the controlled vessel's body-axis specific force in G (X forward, Y left,
 *                   Z toward the feet: 0,0,-1 is sitting upright in 1 G, 0,0,-7 is 7 G headward)
 *   run=SECONDS     50 frames a second: OnUpdate, every seat's render, then OnGui (silent)
 *   key=CHORD       F7, Shift+F7 or F8, pressed in one silent GUI frame
 *   click=TEXT      clicks, in one silent GUI frame, the first button whose ID path and label
 *                   end with TEXT (e.g. "Mira/Disable", "KSAGEffectsCrewDetail_Mira/Close")
 *   draw            one GUI frame with its transcript printed
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA;
using KSAGEffects.Shaders;
using RenderCore;
using RenderCore.Animation;

namespace HostExample;

static class Program
{
   const float FrameSeconds = 0.02f;
   const float StandardGravity = 9.80665f;
   const int Neck = 1;
   const int Head = 2;
   const int LeftEye = 3;
   const int RightEye = 4;

   /// <summary>
   /// A seated kitten's bones, in metres: root, neck, head and the two eyes.
   /// </summary>
   static readonly string[] BoneNames = { "Root_M", "Neck_M", "Head_M", "Eye_L", "Eye_R" };
   static readonly float4x4[] BindPose =
   {
      Matrix4x4.Identity,
      Matrix4x4.CreateTranslation(0f, 0.50f, 0f),
      Matrix4x4.CreateTranslation(0f, 0.62f, 0f),
      Matrix4x4.CreateTranslation(0.03f, 0.66f, 0.08f),
      Matrix4x4.CreateTranslation(-0.03f, 0.66f, 0.08f),
   };

   sealed record Seat(string Kitten, IVASeat IvaSeat, Skeleton Skeleton, CatConditionAnim Condition);

   static readonly List<Seat> _seats = new();
   static GEffectsBlurPushConstantsBuffer _blur;

   static void Main(string[] args)
   {
      var orca = new Vehicle("Orca");
      var pike = new Vehicle("Pike");
      var sela = new KittenEva("Sela");
      Universe.CurrentSystem = new CelestialSystem();
      Universe.CurrentSystem.All.AddRange(new object[] { orca, pike, sela });
      Universe.ControlledVehicle = orca;
      foreach ((string kitten, string vessel) in new[] { ("Mira", "Orca"), ("Tove", "Orca"), ("Bram", "Pike") })
      {
         Universe.KittenRoster.Kittens.Add(new KittenRosterEntryData(kitten) { AssignedVehicleId = vessel });
         _seats.Add(NewSeat(kitten));
      }

      KeyHash blurAsset = KeyHash.Make("GEffectsBlurPushConstantsBufferAsset");
      GEffectsBlurPushConstantsBuffer.LookupSpan = hash =>
         hash == blurAsset ? MemoryMarshal.CreateSpan(ref _blur, 1) : Span<GEffectsBlurPushConstantsBuffer>.Empty;
      KSAGEffects.KSAGEffects.OnLoad();
      foreach (string arg in args)
      {
         string[] step = arg.Split('=', 2);
         switch (step[0])
         {
            case "control":
               Universe.ControlledVehicle = Universe.CurrentSystem.All.OfType<Vehicle>().Single(v => v.Id == step[1]);
               break;
            case "g":
               float[] g = step[1].Split(',').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
               Universe.ControlledVehicle!.BodyAcceleration =
                  new float3(g[0] * StandardGravity, g[1] * StandardGravity, g[2] * StandardGravity);
               break;
            case "run":
               Run(double.Parse(step[1], CultureInfo.InvariantCulture));
               break;
            case "key":
               ImGui.PressKeyChord(step[1] switch
               {
                  "F7" => ImGuiKey.F7,
                  "Shift+F7" => ImGuiKey.ModShift | ImGuiKey.F7,
                  "F8" => ImGuiKey.F8,
                  _ => throw new ArgumentException($"Unknown key '{step[1]}'."),
               });
               GuiFrame();
               break;
            case "click":
               ImGui.QueueClick(step[1]);
               GuiFrame();
               break;
            case "draw":
               Console.WriteLine("--- frame ---");
               ImGui.Transcript = Console.Out;
               GuiFrame();
               ImGui.Transcript = TextWriter.Null;
               break;
            default:
               Console.Error.WriteLine($"Unknown step '{arg}'.");
               Environment.Exit(2);
               break;
         }
      }
      Print();
   }

   static Seat NewSeat(string kitten)
   {
      var skeleton = new Skeleton(BoneNames, BindPose);
      var condition = new CatConditionAnim();
      var eyes = new CatEyeAnim(new CharacterAvatar(new AvatarCore(Head, LeftEye, RightEye)));
      var seat = new IVASeat(new KittenRenderable(skeleton, condition, eyes)) { AssignedKittenHash = KeyHash.Make(kitten) };
      return new Seat(kitten, seat, skeleton, condition);
   }

   static void Run(double seconds)
   {
      for (int frame = 0; frame < Math.Round(seconds / FrameSeconds); frame++)
      {
         // A game frame takes real time, which lets the mod's background wave finish; a
         // millisecond stands in for it, so the example runs faster than real time.
         Thread.Sleep(1);
         KSAGEffects.KSAGEffects.OnUpdate(FrameSeconds);
         foreach (Seat seat in _seats)
         {
            seat.IvaSeat.UpdateSeatedRenderable(FrameSeconds);
         }
         GuiFrame();
      }
      // Whatever a busy wave left buffered is handed on, and the last wave is given time to end.
      Thread.Sleep(20);
      KSAGEffects.KSAGEffects.OnUpdate(0);
      Thread.Sleep(20);
   }

   static void GuiFrame()
   {
      ImGui.NewFrame();
      KSAGEffects.KSAGEffects.OnGui();
   }

   static unsafe void Print()
   {
      Console.WriteLine("Crew:");
      foreach ((string id, var instance) in KSAGEffects.KSAGEffects.GEffectsInstances.OrderBy(pair => pair.Key))
      {
         string state = instance.IsDead ? "dead" : instance.IsUnconscious ? "unconscious" : "conscious";
         Console.WriteLine(FormattableString.Invariant(
            $"  {id,-5} {state,-11} consciousness {instance.ConsciousnessLevel:F2}  perfusion {instance.PhysModel.PerfusionLevel:F2}  brain O2 {instance.BrainO2:F2}  Gz {instance.LastGz:F2}  t {instance.Time:F1} s"));
      }
      Console.WriteLine("Seats:");
      foreach (Seat seat in _seats)
      {
         Matrix4x4 head = seat.Skeleton.WorldTransforms[Head];
         float headOffset = Vector3.Distance(head.Translation, ((Matrix4x4)BindPose[Head]).Translation);
         Console.WriteLine(FormattableString.Invariant(
            $"  {seat.Kitten,-5} unconscious weight {seat.Condition.UnconsciousWeight:F2}  degraded weight {seat.Condition.DegradedWeight:F2}  head offset {headOffset * 100:F2} cm  eye offset {EyeOffsetDegrees(seat.Skeleton, LeftEye):F1} deg"));
      }
      var weights = new List<string>();
      for (int tap = 0; tap < 21; tap++)
      {
         weights.Add(_blur.Weights[tap].ToString("F3", CultureInfo.InvariantCulture));
      }
      Console.WriteLine($"Blur: radius {_blur.Radius}, weights {string.Join(" ", weights)}");
   }

   /// <summary>
   /// How far the eye looks away from where the stock pose puts it on the head.
   /// </summary>
   static double EyeOffsetDegrees(Skeleton skeleton, int eye)
   {
      Matrix4x4.Invert(BindPose[Head], out Matrix4x4 inverseHeadBind);
      Matrix4x4 eyeBind = BindPose[eye];
      Matrix4x4 head = skeleton.WorldTransforms[Head];
      Matrix4x4 stock = eyeBind * inverseHeadBind * head;
      Vector3 stockForward = Vector3.Normalize(Vector3.TransformNormal(Vector3.UnitZ, stock));
      Vector3 forward = Vector3.Normalize(Vector3.TransformNormal(Vector3.UnitZ, skeleton.WorldTransforms[eye]));
      return Math.Acos(Math.Clamp(Vector3.Dot(stockForward, forward), -1f, 1f)) * 180.0 / Math.PI;
   }
}
