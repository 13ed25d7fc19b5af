/*
 * Stand-in for the game's seated-kitten rendering (KSA seats, RenderCore, RenderCore.Animation)
 * with the stock behaviour the mod's patches rely on: a seat render resets the kitten's skeleton
 * to the bind pose, updates the condition pose (stock weights damp toward 1 or 0 by the life
 * support rung), then the eye animation places the eyes on the head. The three patched methods
 * are never inlined, so the patches always run.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using Brutal.Numerics;
using RenderCore;
using RenderCore.Animation;

namespace KSA
{
   public enum LifeSupportRung { Nominal, Degraded, Faint }

   public sealed class IVASeat
   {
      readonly KittenRenderable _renderable;

      public IVASeat(KittenRenderable renderable) => _renderable = renderable;

      public KeyHash AssignedKittenHash { get; set; }

      [MethodImpl(MethodImplOptions.NoInlining)]
      public void UpdateSeatedRenderable(float dt) => _renderable.RenderSeated(dt);
   }
}

namespace RenderCore
{
   public sealed class KittenRenderable
   {
      const float StockPoseHalfLife = 0.5f;

      readonly Skeleton _skeleton;
      readonly CatConditionAnim _catConditionAnim;
      readonly CatEyeAnim _catEyeAnim;

      public KittenRenderable(Skeleton skeleton, CatConditionAnim conditionAnim, CatEyeAnim eyeAnim)
      {
         _skeleton = skeleton;
         _catConditionAnim = conditionAnim;
         _catEyeAnim = eyeAnim;
      }

      public KSA.LifeSupportRung ConditionRung { get; set; }

      public bool TryFindBoneIndex(string name, out int index)
      {
         index = Array.IndexOf(_skeleton.BoneNames, name);
         return index >= 0;
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      public void UpdateConditionPose(float dt)
      {
         float unconscious = ConditionRung >= KSA.LifeSupportRung.Faint ? 1f : 0f;
         float degraded = ConditionRung == KSA.LifeSupportRung.Degraded ? 1f : 0f;
         _catConditionAnim.UnconsciousWeight =
            AnimationUtils.DampingExact(_catConditionAnim.UnconsciousWeight, unconscious, StockPoseHalfLife, dt);
         _catConditionAnim.DegradedWeight =
            AnimationUtils.DampingExact(_catConditionAnim.DegradedWeight, degraded, StockPoseHalfLife, dt);
      }

      internal void RenderSeated(float dt)
      {
         _skeleton.ResetToBindPose();
         UpdateConditionPose(dt);
         _catEyeAnim.UpdateSkeleton(_skeleton);
      }
   }
}

namespace RenderCore.Animation
{
   public sealed class CatConditionAnim
   {
      public float UnconsciousWeight;
      public float DegradedWeight;
   }

   public sealed class AvatarCore
   {
      public AvatarCore(int headIndex, int leftEyeIndex, int rightEyeIndex)
      {
         HeadIndex = headIndex;
         LeftEyeIndex = leftEyeIndex;
         RightEyeIndex = rightEyeIndex;
      }

      public int HeadIndex { get; }
      public int LeftEyeIndex { get; }
      public int RightEyeIndex { get; }
   }

   public sealed class CharacterAvatar
   {
      public CharacterAvatar(AvatarCore core) => Core = core;

      public AvatarCore Core { get; }
   }

   public class CatPostAnim
   {
      public CatPostAnim(CharacterAvatar characterAvatar) => CharacterAvatar = characterAvatar;

      public CharacterAvatar CharacterAvatar { get; }
   }

   public sealed class CatEyeAnim : CatPostAnim
   {
      public CatEyeAnim(CharacterAvatar characterAvatar) : base(characterAvatar)
      {
      }

      /// <summary>
      /// Stock: each eye keeps its bind-pose place relative to the head, wherever the head now is.
      /// </summary>
      [MethodImpl(MethodImplOptions.NoInlining)]
      public void UpdateSkeleton(Skeleton skeleton)
      {
         AvatarCore core = CharacterAvatar.Core;
         Matrix4x4.Invert(skeleton.BindPose[core.HeadIndex], out Matrix4x4 inverseHeadBind);
         Matrix4x4 head = skeleton.WorldTransforms[core.HeadIndex];
         foreach (int eye in new[] { core.LeftEyeIndex, core.RightEyeIndex })
         {
            Matrix4x4 eyeBind = skeleton.BindPose[eye];
            skeleton.SetWorldTransform(eye, eyeBind * inverseHeadBind * head);
         }
      }
   }

   public sealed class Skeleton
   {
      public Skeleton(string[] boneNames, float4x4[] bindPose)
      {
         BoneNames = boneNames;
         BindPose = bindPose;
         WorldTransforms = (float4x4[])bindPose.Clone();
      }

      internal string[] BoneNames { get; }
      internal float4x4[] BindPose { get; }
      public float4x4[] WorldTransforms { get; }

      public void SetWorldTransform(int index, float4x4 transform) => WorldTransforms[index] = transform;

      internal void ResetToBindPose() => BindPose.CopyTo(WorldTransforms, 0);
   }

   public static class AnimationUtils
   {
      /// <summary>
      /// Moves current toward target so that half the distance is left after each half-life.
      /// </summary>
      public static float DampingExact(float current, float target, float halfLife, float dt) =>
         target + (current - target) * MathF.Pow(2f, -dt / halfLife);
   }
}
