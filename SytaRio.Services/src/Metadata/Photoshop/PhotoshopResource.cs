using System.Buffers.Binary;
using SytaRio.Services.Metadata;

namespace SytaRio.Services.Metadata.Photoshop;

/// <summary>An image resource block: a number with a short name and bytes of its own.</summary>
public sealed record PhotoshopResource(ushort Id, string Name, byte[] Data);
