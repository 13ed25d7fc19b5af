/*
 * Patches seat rendering so the G-effect pose is applied only while a seat draws its kitten. The
 * seat prefix and finalizer record that seat for the current thread. The condition-pose postfix
 * looks up the kitten's logic, adds to the stock pose weights and refreshes two state tables keyed
 * by the eye animation. Around the stock skeleton update, the prefix then rotates the head about
 * the neck and the postfix turns both eyes. Table entries are dropped when the effects stop
 * applying or have faded out.
 */
using System;
using System.Runtime.CompilerServices;
using Brutal.Numerics;
using HarmonyLib;
using KSA;
using RenderCore;
using RenderCore.Animation;

namespace KSAGEffects;

/// <summary>
/// Blends the G-effect physiology into the stock IVA kitten pose: unconsciousness feeds
/// the stock UnconsciousWeight, low consciousness feeds the stock DegradedWeight, and a
/// head lag and an unfocused gaze are layered onto the skeleton.
/// </summary>
[HarmonyPatch]
internal static class IvaConditionPoses
{
   /// <summary>
   /// Weight is the value the skeleton postfix applies, and it is held at zero while the kitten is
   /// unconscious.
   /// </summary>
   sealed class GazeState
   {
      public bool WasUnconscious;
      /// <summary>
      /// Counts down from RecoveryGazeSeconds after waking, which keeps the gaze wandering for a
      /// while.
      /// </summary>
      public float RecoveryRemaining;
      public float TimeUntilShift;
      public float2 Offset;
      public float2 Target;
      public float Weight;
   }
   /// <summary>
   /// The bone indices are looked up once, when the entry is created; Offset holds damped roll,
   /// vertical shift and pitch values.
   /// </summary>
   sealed class HeadLagState(int head, int neck)
   {
      public readonly int Head = head;
      public readonly int Neck = neck;
      public float3 Offset;
   }

   // Consciousness below which the gaze starts to wander.
   const double UnfocusedGazeOnset = 0.45;
   const float RecoveryGazeSeconds = 2f;
   const float HeadLagHalfLife = 0.18f;
   /// <summary>
   /// Keyed weakly by the eye animation, so an entry does not keep a discarded animation alive.
   /// </summary>
   static readonly ConditionalWeakTable<CatEyeAnim, GazeState> GazeStates = new();
   static readonly ConditionalWeakTable<CatEyeAnim, HeadLagState> HeadLagStates = new();
   /// <summary>
   /// Per thread, so a render on one thread never sees another thread's seat; it is null outside
   /// UpdateSeatedRenderable, which turns both skeleton patches into no-ops there.
   /// </summary>
   [ThreadStatic]
   static IVASeat? _renderingSeat;
   const double DegradedPoseOnset = 0.65;
   const float StockPoseHalfLife = 0.5f;

   [HarmonyPatch(typeof(IVASeat), nameof(IVASeat.UpdateSeatedRenderable))]
   [HarmonyPrefix]
   static void EnterSeat(IVASeat __instance, out IVASeat? __state)
   {
      // Keeps the previous value so that nested seat renders put it back on exit.
      __state = _renderingSeat;
      _renderingSeat = __instance;
   }

   /// <summary>
   /// A Harmony finalizer also runs when the original throws, so the marker is restored either way.
   /// </summary>
   [HarmonyPatch(typeof(IVASeat), nameof(IVASeat.UpdateSeatedRenderable))]
   [HarmonyFinalizer]
   static void LeaveSeat(IVASeat? __state) => _renderingSeat = __state;

   [HarmonyPatch(typeof(KittenRenderable), nameof(KittenRenderable.UpdateConditionPose))]
   [HarmonyPostfix]
   static void BlendGEffectPose(
      KittenRenderable __instance,
      CatConditionAnim ____catConditionAnim,
      CatEyeAnim ____catEyeAnim,
      float dt)
   {
      if (dt <= 0 ||
          _renderingSeat is not { } seat ||
          seat.AssignedKittenHash == KeyHash.Zero)
      {
         return;
      }

      var entry = Universe.KittenRoster.Find(seat.AssignedKittenHash);
      // When any check fails, both states are dropped so the lag and gaze stop at once and the
      // stock pose is left alone; at rungs from Faint upward the stock pose takes over.
      if (entry is not { Kia: false, AssignedToVehicle: true } ||
          !KSAGEffects.GEffectsInstances.TryGetValue(entry.Name, out var logic) ||
          !logic.PhysiologyEnabled ||
          !KSAGEffects.AreVisualEffectsEnabled(logic.VesselId) ||
          __instance.ConditionRung >= LifeSupportRung.Faint)
      {
         GazeStates.Remove(____catEyeAnim);
         HeadLagStates.Remove(____catEyeAnim);
         return;
      }

      var unconscious = logic.IsUnconscious;
      var consciousness = logic.ConsciousnessLevel;
      if (unconscious)
      {
         // Adds the distance a half-life damping from 0 toward 1 covers in dt on top of the weight
         // the stock update set this frame.
         ____catConditionAnim.UnconsciousWeight +=
            AnimationUtils.DampingExact(0f, 1f, StockPoseHalfLife, dt);
      }
      else if (__instance.ConditionRung != LifeSupportRung.Degraded && consciousness < DegradedPoseOnset)
      {
         // For example, consciousness 0.325 gives 1 - 0.325/0.65 = 0.5, and 0 gives 1; the branch
         // is skipped when the rung is already Degraded.
         var weight = (float)Math.Clamp(1.0 - consciousness / DegradedPoseOnset, 0.0, 1.0);
         ____catConditionAnim.DegradedWeight +=
            AnimationUtils.DampingExact(0f, weight, StockPoseHalfLife, dt);
      }
      UpdateGaze(____catEyeAnim, unconscious, consciousness, ____catConditionAnim.UnconsciousWeight, dt);
      UpdateHeadLag(__instance, ____catEyeAnim, logic, unconscious, consciousness, dt);
   }

   static void UpdateHeadLag(
      KittenRenderable renderable,
      CatEyeAnim eyes,
      KSAGEffectsLogicInstance instance,
      bool unconscious,
      double consciousness,
      float dt)
   {
      // Unconsciousness forces full lag; otherwise the weight uses the same ramp as the degraded
      // pose.
      var weight = unconscious ? 1f : (float)Math.Clamp(1.0 - consciousness / DegradedPoseOnset, 0.0, 1.0);
      if (!HeadLagStates.TryGetValue(eyes, out var state))
      {
         // No entry is created while the weight is zero or either bone is missing, so bone lookups
         // happen only when lag is needed.
         if (weight == 0f ||
             !renderable.TryFindBoneIndex("Head_M", out var head) ||
             !renderable.TryFindBoneIndex("Neck_M", out var neck))
         {
            return;
         }
         state = HeadLagStates.GetValue(eyes, _ => new(head, neck));
      }

      // Uses the last G components seen by the logic; for example, Gy 2 gives a roll of -0.09, and
      // the roll clamps at 0.2 once |Gy| passes about 4.4.
      var target = HeadLagTarget(
         instance.LastGx,
         instance.LastGy,
         instance.LastGz) * weight;
      state.Offset = new(
         AnimationUtils.DampingExact(state.Offset.X, target.X, HeadLagHalfLife, dt),
         AnimationUtils.DampingExact(state.Offset.Y, target.Y, HeadLagHalfLife, dt),
         AnimationUtils.DampingExact(state.Offset.Z, target.Z, HeadLagHalfLife, dt));
      // The entry is removed only after the offset has decayed close to zero, so the head eases
      // back instead of snapping.
      if (weight == 0f && state.Offset.LengthSquared() < 1e-6f)
      {
         HeadLagStates.Remove(eyes);
      }
   }

   /// <summary>
   /// Converts the body-axis specific force into a bounded head offset: the X and Y
   /// terms become a restrained roll and pitch, the Z term a small vertical shift.
   /// </summary>
   static float3 HeadLagTarget(double gx, double gy, double gz) => new(
      (float)Math.Clamp(-gy * 0.045, -0.20, 0.20),
      (float)Math.Clamp(-gz * 0.0045, -0.02, 0.02),
      (float)Math.Clamp(-gx * 0.045, -0.20, 0.20));

   [HarmonyPatch(typeof(CatEyeAnim), nameof(CatEyeAnim.UpdateSkeleton))]
   [HarmonyPrefix]
   static void ApplyHeadLag(CatEyeAnim __instance, RenderCore.Animation.Skeleton skeleton)
   {
      if (_renderingSeat is null || !HeadLagStates.TryGetValue(__instance, out var state))
      {
         return;
      }
      // Rotations pivot on the neck position, and the vertical shift is applied last, in world
      // space.
      var neckMatrix = skeleton.WorldTransforms[state.Neck];
      var anchor = neckMatrix.Translation;
      var offset = state.Offset;
      var headMatrix = skeleton.WorldTransforms[state.Head]
                       * float4x4.CreateRotationX(offset.Z, anchor)
                       * float4x4.CreateRotationZ(-offset.X, anchor)
                       * float4x4.CreateTranslation(new(0f, offset.Y, 0f));
      skeleton.SetWorldTransform(state.Head, headMatrix);
   }

   /// <summary>
   /// A restrained unfocused-awake expression: short, low-amplitude rotations of the
   /// two eye bones. The weight of the stock unconscious pose suppresses it, and it
   /// lingers briefly after waking up.
   /// </summary>
   static void UpdateGaze(CatEyeAnim eyes, bool unconscious, double consciousness,
      float eyesClosedWeight, float dt)
   {
      // A new entry is made only when the kitten is unconscious or its consciousness is below the
      // onset.
      if (!GazeStates.TryGetValue(eyes, out var state))
      {
         if (!unconscious && consciousness >= UnfocusedGazeOnset)
         {
            return;
         }
         state = GazeStates.GetValue(eyes, _ => new());
      }
      if (unconscious)
      {
         // Zeroing the timer makes the first awake frame pick a fresh target.
         state.WasUnconscious = true;
         state.TimeUntilShift = 0f;
         state.Offset = float2.Zero;
         state.Weight = 0f;
         return;
      }
      // The first awake frame after unconsciousness restarts the recovery at two seconds; later
      // frames count it down by dt.
      state.RecoveryRemaining = state.WasUnconscious
         ? RecoveryGazeSeconds : MathF.Max(0f, state.RecoveryRemaining - dt);
      state.WasUnconscious = false;
      // For example, consciousness 0.35 gives (0.45 - 0.35) / 0.20 = 0.5, and anything at 0.25 or
      // below gives 1.
      var unfocusedWeight = (float)Math.Clamp(
         (UnfocusedGazeOnset - consciousness) / 0.20, 0.0, 1.0);
      // The recovery term fades linearly, so one second left gives 0.5.
      var targetWeight = MathF.Max(unfocusedWeight, state.RecoveryRemaining / RecoveryGazeSeconds);
      if (targetWeight == 0f)
      {
         GazeStates.Remove(eyes);
         return;
      }
      state.TimeUntilShift -= dt;
      if (state.TimeUntilShift <= 0f)
      {
         // The new target is within ±0.17 yaw and ±0.08 pitch, and the next shift comes after 0.15
         // to 0.6 seconds.
         var random = Random.Shared;
         state.Target = new(
            0.17f * (2f * random.NextSingle() - 1f),
            0.08f * (2f * random.NextSingle() - 1f));
         state.TimeUntilShift = 0.15f + 0.45f * random.NextSingle();
      }
      const float gazeHalfLife = 0.06f;
      state.Offset = new(
         AnimationUtils.DampingExact(state.Offset.X, state.Target.X, gazeHalfLife, dt),
         AnimationUtils.DampingExact(state.Offset.Y, state.Target.Y, gazeHalfLife, dt));
      // The stock unconscious weight suppresses the wander, so eyes half closed halve it.
      state.Weight = targetWeight * (1f - Math.Clamp(eyesClosedWeight, 0f, 1f));
   }

   [HarmonyPatch(typeof(CatEyeAnim), nameof(CatEyeAnim.UpdateSkeleton))]
   [HarmonyPostfix]
   static void ApplyUnfocusedGaze(CatEyeAnim __instance, RenderCore.Animation.Skeleton skeleton)
   {
      if (_renderingSeat is null || !GazeStates.TryGetValue(__instance, out var state) ||
          state.Weight <= 0f)
      {
         return;
      }
      var yaw = state.Weight * state.Offset.X;
      var pitch = state.Weight * state.Offset.Y;
      // The eye bone indices come from the avatar core.
      var core = __instance.CharacterAvatar.Core;
      OffsetEye(skeleton, core.LeftEyeIndex, yaw, pitch);
      OffsetEye(skeleton, core.RightEyeIndex, yaw, pitch);
   }

   static void OffsetEye(RenderCore.Animation.Skeleton skeleton, int index, float yaw, float pitch)
   {
      // Each eye rotates about its own position: yaw around Y first, then pitch around X.
      var world = skeleton.WorldTransforms[index];
      var anchor = world.Translation;
      skeleton.SetWorldTransform(index,
         world * float4x4.CreateRotationY(yaw, anchor) * float4x4.CreateRotationX(pitch, anchor));
   }
}
