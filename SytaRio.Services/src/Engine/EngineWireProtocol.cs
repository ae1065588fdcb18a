using System;
using System.IO;
using System.Buffers.Binary;
using System.Text.Json;
using System.Security.Cryptography;

namespace SytaRio.Services.Engine;

/// <summary>
/// Wire shape of every reply from the engine; the transport fills ImplementationId, so the value
/// set by callers never reaches the wire.
/// </summary>
internal sealed record EngineResponse
{
	public int Version { get; init; } = 1;
	// The implementation identity, set by the transport at write time so a client
	// can tell whether the answering engine was built from the same code it would
	// start now.
	public Guid? ImplementationId { get; init; }
	public required Guid RequestId { get; init; }
	public Guid? SessionId { get; init; }
	public string? Error { get; init; }
	public string? ErrorCode { get; init; }
	public string? ErrorArgument { get; init; }
	public int? OwnerProcessId { get; init; }
	public bool IsWorkConflict { get; init; }
	public string? CanonicalFolderPath { get; init; }
	public SytaRio.Core.Models.CatalogViewOpenResult? Catalog { get; init; }
	public bool LeaseCreated { get; init; }
	public bool ShutdownAccepted { get; init; }
	public EngineProcessIdentity? EngineProcess { get; init; }
	public JsonElement? Result { get; init; }
}

internal static class EngineWireProtocol
{
	// Derived from the module identities of this assembly and the core assembly.
	internal static readonly Guid ImplementationId = CreateImplementationId();

	/// <summary>
	/// Any rebuild of either assembly changes its module version id, so the id changes whenever
	/// either build changes.
	/// </summary>
	private static Guid CreateImplementationId()
	{
		// The digest covers the module version ids of the assembly that writes the
		// frames and of the core assembly that defines the protocol revision.
		var identities = new byte[32];
		typeof(EngineClient).Module.ModuleVersionId.TryWriteBytes(identities.AsSpan(0, 16));
		typeof(SytaRio.Core.Engine.EngineProtocolVersion).Module.ModuleVersionId.TryWriteBytes(identities.AsSpan(16, 16));
		// The first 16 bytes of the SHA-256 digest form the Guid.
		return new Guid(
			SHA256.HashData(identities)
				.AsSpan(..16));
	}

	/// <summary>
	/// Unknown JSON members fail deserialization instead of being dropped, so both sides must agree
	/// on every field.
	/// </summary>
	private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
	{
		MaxDepth = 16,
		UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow
	};

	internal static async Task WriteAsync<T>(Stream stream, T value, CancellationToken ct)
	{
		// Every outbound EngineResponse is stamped with this build's identity; any
		// other payload is written unchanged.
		byte[] body = value is EngineResponse response
			? JsonSerializer.SerializeToUtf8Bytes(response with { ImplementationId = ImplementationId }, Options)
			: JsonSerializer.SerializeToUtf8Bytes(value, Options);
		int length = body.Length;
		// Empty bodies are rejected as well as those over 64 MiB, matching the reader's check.
		if (length > 64 * 1024 * 1024 || length == 0) throw new InvalidDataException("The engine message exceeds its size limit.");
		var prefix = new byte[4];
		// Frame layout: a 4-byte little-endian length, then the UTF-8 JSON body; a 300-byte body
		// is sent as 2C 01 00 00 followed by the body.
		BinaryPrimitives.WriteInt32LittleEndian(prefix, body.Length);
		await stream.WriteAsync(prefix, ct).ConfigureAwait(false);
		await stream.WriteAsync(body, ct).ConfigureAwait(false);
		await stream.FlushAsync(ct).ConfigureAwait(false);
	}

	/// <summary>
	/// Returns null only when the stream ends cleanly before a frame starts; an end of stream
	/// partway through a frame throws.
	/// </summary>
	internal static async Task<T?> ReadAsync<T>(Stream stream, CancellationToken ct) where T : class
	{
		var header = new byte[4];
		// A single-byte read tells a clean end of stream apart from a truncated header.
		if (await stream.ReadAsync(header.AsMemory(0, 1), ct).ConfigureAwait(false) == 0) return null;
		await stream.ReadExactlyAsync(header.AsMemory(1), ct).ConfigureAwait(false);
		int length = BinaryPrimitives.ReadInt32LittleEndian(header);
		// A negative value from a corrupt prefix is rejected here before any allocation.
		if (length <= 0 || length > 64 * 1024 * 1024) throw new InvalidDataException("Invalid engine message length.");
		var body = new byte[length];
		await stream.ReadExactlyAsync(body, ct).ConfigureAwait(false);
		return JsonSerializer.Deserialize<T>(body, Options) ?? throw new InvalidDataException("An engine message cannot be null.");
	}
}
