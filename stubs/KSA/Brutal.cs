/*
 * Stand-in for the game's Brutal.Logging and Brutal.VulkanApi.Abstractions: the error log writes
 * to standard error, and the Vulkan types are empty, as nothing here renders.
 */
using System;

namespace Brutal.Logging
{
   public static class DefaultCategory
   {
      public static readonly LogCategory Log = new();
   }

   public sealed class LogCategory
   {
      public void Error(string message) => Console.Error.WriteLine("[Error] " + message);
   }
}

namespace Brutal.VulkanApi.Abstractions
{
   public sealed class BufferEx
   {
   }

   public sealed class MappedMemory
   {
   }
}
