/*
 * Lays out the blur shader's push constants as an int radius followed by 21 float weights, packed
 * without padding to 88 bytes. Also declares delegates that resolve buffers, mapped memory,
 * pointers or spans from a KeyHash.
 */
using System;
using System.Runtime.InteropServices;
using ShaderExtensions;
using Brutal.VulkanApi.Abstractions;
using KSA;

namespace KSAGEffects.Shaders
{
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	[SxPushConstant("GEffectsBlurPushConstantsBufferAsset")]
	public unsafe struct GEffectsBlurPushConstantsBuffer
	{
		public int Radius;
		public fixed float Weights[21];

		[SxPushConstantLookup]
		public static SxSpanLookup<GEffectsBlurPushConstantsBuffer> LookupSpan;
	}
}

namespace ShaderExtensions
{
	public delegate BufferEx SxBufferLookup(KeyHash hash);

	public delegate MappedMemory SxMemoryLookup(KeyHash hash);

	public unsafe delegate T* SxPtrLookup<T>(KeyHash hash) where T : unmanaged;

	public delegate Span<T> SxSpanLookup<T>(KeyHash hash) where T : unmanaged;
}
