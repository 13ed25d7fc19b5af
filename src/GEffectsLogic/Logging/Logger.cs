/*
 * Writes the simulation's notable events (G-LOC, waking, death, disposal) as single lines on the
 * console, each tagged with the type of the object it concerns.
 */
using System;

namespace GEffectsLogic.Logging;

public static class Logger
{
   public static void Log(string message, object context)
   {
      Console.WriteLine($"[GEffects] {context?.GetType().Name}: {message}");
   }
}
