/*
 * Stand-in for the game's universe (KSA): the current system with its vehicles, the kitten roster,
 * the controlled vehicle, key hashes and the vehicle worker pool. The host sets them up.
 */
using System.Collections.Generic;
using Brutal.Numerics;

namespace KSA;

public static class Universe
{
   public static KittenRoster KittenRoster { get; } = new();
   public static CelestialSystem? CurrentSystem { get; set; }
   public static Vehicle? ControlledVehicle { get; set; }
}

public sealed class CelestialSystem
{
   /// <summary>
   /// Everything in the system: vehicles, and in the game its bodies too.
   /// </summary>
   public List<object> All { get; } = new();
}

public sealed class KittenRoster
{
   public List<KittenRosterEntryData> Kittens { get; } = new();

   public KittenRosterEntryData? Find(KeyHash hash) => Kittens.Find(entry => entry.Hash == hash);
}

public sealed class KittenRosterEntryData
{
   public KittenRosterEntryData(string name) => Name = name;

   public string Name { get; }
   public KeyHash Hash => KeyHash.Make(Name);
   public bool Kia { get; set; }
   public string? AssignedVehicleId { get; set; }
   public bool AssignedToVehicle => AssignedVehicleId is not null;
}

public class Vehicle
{
   public Vehicle(string id) => Id = id;

   public string Id { get; }
   /// <summary>
   /// Specific force in m/s², body axes: X forward, Y left, Z toward the feet.
   /// </summary>
   public float3 BodyAcceleration { get; set; }
}

public sealed class KittenEva : Vehicle
{
   public KittenEva(string id) : base(id)
   {
   }
}

public readonly record struct KeyHash(ulong Value)
{
   public static readonly KeyHash Zero = default;

   /// <summary>
   /// 64-bit FNV-1a of the text's UTF-16 code units.
   /// </summary>
   public static KeyHash Make(string text)
   {
      ulong hash = 14695981039346656037UL;
      foreach (char c in text)
      {
         hash = (hash ^ c) * 1099511628211UL;
      }
      return new(hash);
   }
}

public static class JobSystems
{
   /// <summary>
   /// The stand-in runs no worker pool of its own.
   /// </summary>
   public static WorkerPool? VehicleWorkerPool => null;
}

public sealed class WorkerPool
{
   public int WorkerCount { get; }
}

public sealed class Mod
{
   public static readonly Mod Empty = new();
}
