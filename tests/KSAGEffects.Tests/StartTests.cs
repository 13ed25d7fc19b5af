/*
 * The mod as the game starts it: OnUpdate feeds each vessel's crew through the scheduler, and the
 * Harmony patches pose a seated kitten.
 */
using System.Linq;
using System.Numerics;
using System.Threading;
using Brutal.Numerics;
using KSA;

namespace KSAGEffects.Tests;

public class StartTests
{
   /// <summary>
   /// Body Z points toward the feet, so -7 standard gravities (9.80665 m/s² each) along it is a 7 G
   /// headward force.
   /// </summary>
   static readonly float3 SevenGHeadward = new(0f, 0f, -7f * 9.80665f);

   [Fact]
   public void OnUpdateKnocksOutCrewAtSevenGUnlessPhysiologyIsOff()
   {
      TestGame.Start(
         (new Vehicle("Orca") { BodyAcceleration = SevenGHeadward }, new[] { "Mira", "Tove" }),
         (new Vehicle("Pike") { BodyAcceleration = SevenGHeadward }, new[] { "Bram" }));
      // Bram's instance must then receive no input at all, which the zero Time below shows.
      KSAGEffects.SetVesselPhysiologicalEffectsEnabled("Pike", false);

      // 600 frames of 0.02 s make 12 s of game time.
      for (int frame = 0; frame < 600; frame++)
      {
         KSAGEffects.OnUpdate(0.02);
      }
      var crew = new[] { "Mira", "Tove" }.Select(name => KSAGEffects.GEffectsInstances[name]).ToList();
      // A busy wave leaves input buffered; a frame of no time hands it on.
      Assert.True(SpinWait.SpinUntil(() =>
      {
         KSAGEffects.OnUpdate(0);
         // 11.99 allows for rounding in 600 sums of 0.02; SpinUntil returns false after 5000 ms,
         // which fails the assertion.
         return crew.All(member => member.Time >= 11.99);
      }, 5000));
      Assert.All(crew, member => Assert.True(member.IsUnconscious));
      var bram = KSAGEffects.GEffectsInstances["Bram"];
      Assert.Equal(0, bram.Time);
      Assert.False(bram.IsUnconscious);
   }

   [Fact]
   public void SeatRenderPosesAnUnconsciousKittenUnlessVisualEffectsAreOff()
   {
      var orca = new Vehicle("Orca");
      TestGame.Start((orca, new[] { "Mira" }));
      var mira = KSAGEffects.GetVehicleInstances(orca).Single();
      // On the simulation's own Update, +7 is the blackout side.
      mira.Update(10, 0, 0, 7);
      Assert.True(mira.IsUnconscious);

      var (seat, skeleton, condition) = TestGame.NewSeat("Mira");
      // 100 frames of 0.02 s; the seat's ConditionRung is never set, so the stock pose update
      // alone would hold the weight at 0, and a weight above 0.9 comes from the mod's patch.
      Render(seat);
      Assert.True(condition.UnconsciousWeight > 0.9f);
      Assert.True(MovedFromBind(skeleton, TestGame.Head));
      // 7 G along the body Z axis lowers the head only slightly: at most 2 cm.
      Assert.True(DistanceFromBind(skeleton, TestGame.Head) <= 0.0201f);
      // The eye animation follows the moved head, so the eye has moved too.
      Assert.True(MovedFromBind(skeleton, TestGame.LeftEye));

      KSAGEffects.SetVesselVisualEffectsEnabled("Orca", false);
      var (stockSeat, stockSkeleton, stockCondition) = TestGame.NewSeat("Mira");
      Render(stockSeat);
      Assert.Equal(0f, stockCondition.UnconsciousWeight);
      // With visual effects off the stock path runs: no condition weight, head left at its bind
      // place.
      Assert.False(MovedFromBind(stockSkeleton, TestGame.Head));
   }

   static void Render(IVASeat seat)
   {
      for (int frame = 0; frame < 100; frame++)
      {
         seat.UpdateSeatedRenderable(0.02f);
      }
   }

   /// <summary>
   /// A 1 mm threshold ignores floating-point noise in the matrix products.
   /// </summary>
   static bool MovedFromBind(RenderCore.Animation.Skeleton skeleton, int bone) =>
      DistanceFromBind(skeleton, bone) > 0.001f;

   /// <summary>
   /// Compares only the bone's translation, so its rotation does not count toward the distance.
   /// </summary>
   static float DistanceFromBind(RenderCore.Animation.Skeleton skeleton, int bone) =>
      Vector3.Distance(((Matrix4x4)skeleton.WorldTransforms[bone]).Translation,
         ((Matrix4x4)TestGame.BindPose[bone]).Translation);
}
