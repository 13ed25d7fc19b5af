/*
 * Stand-in for the game's Brutal.Numerics vector and matrix types. The matrix work is handed on
 * to System.Numerics.Matrix4x4, in its row-vector convention (a child's world transform is its
 * local transform times the parent's).
 */
using System.Numerics;

namespace Brutal.Numerics;

public struct float2
{
   public float X;
   public float Y;

   public float2(float x, float y)
   {
      X = x;
      Y = y;
   }

   public static float2 Zero => default;
}

public struct float3
{
   public float X;
   public float Y;
   public float Z;

   public float3(float x, float y, float z)
   {
      X = x;
      Y = y;
      Z = z;
   }

   public float LengthSquared() => X * X + Y * Y + Z * Z;

   public static float3 operator *(float3 value, float scale) => new(value.X * scale, value.Y * scale, value.Z * scale);

   public static implicit operator Vector3(float3 value) => new(value.X, value.Y, value.Z);
}

public struct float4
{
   public float X;
   public float Y;
   public float Z;
   public float W;

   public float4(float x, float y, float z, float w)
   {
      X = x;
      Y = y;
      Z = z;
      W = w;
   }
}

public struct float4x4
{
   Matrix4x4 _matrix;

   public float3 Translation => new(_matrix.M41, _matrix.M42, _matrix.M43);

   public static float4x4 CreateRotationX(float radians, float3 center) => Matrix4x4.CreateRotationX(radians, center);
   public static float4x4 CreateRotationY(float radians, float3 center) => Matrix4x4.CreateRotationY(radians, center);
   public static float4x4 CreateRotationZ(float radians, float3 center) => Matrix4x4.CreateRotationZ(radians, center);
   public static float4x4 CreateTranslation(float3 position) => Matrix4x4.CreateTranslation(position);

   public static float4x4 operator *(float4x4 left, float4x4 right) => left._matrix * right._matrix;

   public static implicit operator float4x4(Matrix4x4 matrix) => new() { _matrix = matrix };
   public static implicit operator Matrix4x4(float4x4 matrix) => matrix._matrix;
}
