using System.Buffers.Binary;

namespace SytaRio.Services.Metadata.Tiff;

/// <summary>
/// One directory entry, the unit of a TIFF metadata chain.
/// </summary>
/// <remarks>
/// <paramref name="Inline"/> holds the raw value bytes when they fit in the entry field
/// itself, four bytes in classic TIFF and eight in BigTIFF, and is otherwise
/// <see langword="null"/> with <paramref name="ValueOffset"/> set.
/// </remarks>
public sealed record TiffEntry(
	ushort Tag,
	TiffDataType Type,
	ulong Count,
	long EntryOffset,
	long ValueOffset,
	byte[]? Inline)
{
	/// <summary>Whether the value is held inside the entry field.</summary>
	public bool IsInline => Inline is not null;

	/// <summary>The value's size in bytes, <paramref name="Count"/> elements of its type.</summary>
	public ulong ByteLength => checked(Count * (ulong)TiffStructure.TypeSize(Type));
}

/// <summary>One directory and the offset of the next one, zero at the end of the chain.</summary>
public sealed record TiffDirectory(long Offset, IReadOnlyList<TiffEntry> Entries, long NextOffset)
{
	/// <summary>The entry for <paramref name="tag"/>, or <see langword="null"/>.</summary>
	public TiffEntry? Find(ushort tag)
	{
		foreach(TiffEntry entry in Entries)
		{
			if(entry.Tag == tag)
			{
				return entry;
			}
		}

		return null;
	}
}

/// <summary>A TIFF file's directory chains, read.</summary>
/// <remarks>
/// Reading takes the header and the whole standard directory chain; entry values are read
/// from the stream only when asked for. Every directory offset is bounds-checked when it is
/// read.
/// </remarks>
public sealed class TiffStructure
{
	public const int ClassicVersion = 42;
	public const int BigTiffVersion = 43;

	/// <summary>
	/// The standard chain may be at most this many directories long.
	/// </summary>
	private const int MaxChainLength = 4096;
	private const int MaxEntriesPerDirectory = 65535;
	private readonly Stream _stream;

	/// <summary>
	/// Each directory is read once per offset; later requests return the same instance.
	/// </summary>
	private readonly Dictionary<long, TiffDirectory> _directoriesRead = new();
	/// <summary>
	/// These ranges are what the overlap check compares each new directory against.
	/// </summary>
	private readonly List<(long Start, long End)> _directoryRanges = new();
	/// <summary>
	/// This is the limit on entries across all directories read, not per directory.
	/// </summary>
	private const long MaxTotalEntries = 131072;

	private long _entriesRead;
	public IReadOnlyList<TiffDirectory> Directories { get; private set; } = Array.Empty<TiffDirectory>();

	/// <summary>The directories graph inspection reached, in the order it reached them.</summary>
	public IReadOnlyList<TiffDirectory> ReachedDirectories { get; private set; } = Array.Empty<TiffDirectory>();

	private TiffStructure(
		Stream stream,
		TiffByteOrder byteOrder,
		bool isBigTiff,
		long length,
		IReadOnlyList<TiffDirectory> directories)
	{
		_stream = stream;
		ByteOrder = byteOrder;
		IsBigTiff = isBigTiff;
		Length = length;

		Directories = directories;
	}

	/// <summary>The byte order the file is written in.</summary>
	public TiffByteOrder ByteOrder { get; }

	/// <summary>Whether the file is BigTIFF, version 43 with 64-bit offsets and counts.</summary>
	public bool IsBigTiff { get; }

	/// <summary>The stream's length in bytes.</summary>
	public long Length { get; }

	/// <summary>Whether <paramref name="offset"/> through <paramref name="byteLength"/> bytes lie inside the file.</summary>
	public bool LiesInside(long offset, ulong byteLength)
	{
		// Offset zero is the header, never a value or directory. Because offset < Length, the
		// subtraction cannot go negative. With 1000 bytes, 10 bytes at 990 fit but 11 do not.
		return offset > 0 && offset < Length && byteLength <= (ulong)(Length - offset);
	}

	/// <summary>The first directory.</summary>
	public TiffDirectory Ifd0 => Directories[0];

	/// <summary>The size of an offset or count field at this file's offset width: 4 in classic TIFF, 8 in BigTIFF.</summary>
	public int OffsetSize => IsBigTiff ? sizeof(ulong) : sizeof(uint);

	/// <summary>The size of one directory entry at this file's offset width: 12 in classic TIFF, 20 in BigTIFF.</summary>
	public int EntrySize => IsBigTiff ? 4 + 2 * sizeof(ulong) : 4 + 2 * sizeof(uint);

	/// <summary>The size in bytes of one element of <paramref name="type"/>, or zero for a type this reader does not know.</summary>
	public static int TypeSize(TiffDataType type)
	{
		return type switch
		{
			TiffDataType.Byte or TiffDataType.Ascii or TiffDataType.SByte or TiffDataType.Undefined => 1,
			TiffDataType.Short or TiffDataType.SShort => 2,
			TiffDataType.Long or TiffDataType.SLong or TiffDataType.Float or TiffDataType.Ifd => 4,

			TiffDataType.Rational or TiffDataType.SRational or TiffDataType.Double or TiffDataType.Long8 or TiffDataType.SLong8 or TiffDataType.Ifd8 => 8,

			_ => 0,
		};
	}

	/// <summary>Whether <paramref name="type"/> has a known element size.</summary>
	public static bool IsKnownType(TiffDataType type)
	{
		return TypeSize(type) > 0;
	}

	/// <summary>
	/// Reads the header and the chain of directories <paramref name="stream"/> starts with.
	/// </summary>
	/// <remarks>
	/// The stream stays open, because entry values are read from where directories put them,
	/// not copied in.
	/// </remarks>
	/// <exception cref="ArgumentNullException">
	/// The stream is null.
	/// </exception>
	/// <exception cref="ArgumentException">
	/// The stream cannot seek.
	/// </exception>
	/// <exception cref="InvalidDataException">
	/// The header is not TIFF, a directory points outside the file, the chain does not end,
	/// or a directory claims more entries than the format can hold.
	/// </exception>
	public static TiffStructure Read(Stream stream)
	{
		ArgumentNullException.ThrowIfNull(stream);

		if(!stream.CanSeek)
		{
			throw new ArgumentException("The TIFF stream must be seekable.", nameof(stream));
		}

		long length = stream.Length;
		// Sixteen bytes covers both headers: 8 for classic TIFF and 16 for BigTIFF.
		Span<byte> header = stackalloc byte[16];
		stream.Position = 0;

		if(stream.Read(header[..8]) != 8)
		{
			throw new InvalidDataException("TIFF: the file is shorter than its header.");
		}

		TiffByteOrder byteOrder;

		if(header[0] == 'I' && header[1] == 'I')
		{
			byteOrder = TiffByteOrder.LittleEndian;
		}
		else if(header[0] == 'M' && header[1] == 'M')
		{
			byteOrder = TiffByteOrder.BigEndian;
		}
		else
		{
			throw new InvalidDataException("TIFF: the byte-order mark is neither II nor MM.");
		}

		// The version word is read in the byte order the mark just chose.
		ushort version = ReadUInt16(header.Slice(2, 2), byteOrder);
		bool isBigTiff;
		long firstDirectory;

		switch(version)
		{
			case ClassicVersion:
				isBigTiff = false;
				// A 32-bit offset always fits a long, so no check is needed.
				firstDirectory = ReadUInt32(header.Slice(4, 4), byteOrder);
				break;

			case BigTiffVersion:
				isBigTiff = true;

				if(stream.Read(header.Slice(8, 8)) != 8)
				{
					throw new InvalidDataException("BigTIFF: the file is shorter than its header.");
				}

				ushort offsetSize = ReadUInt16(header.Slice(4, 2), byteOrder);
				ushort reserved = ReadUInt16(header.Slice(6, 2), byteOrder);

				// BigTIFF header bytes 4 to 7 hold the offset size and a reserved word.
				if(offsetSize != 8 || reserved != 0)
				{
					throw new InvalidDataException($"BigTIFF: offset size {offsetSize} with reserved word {reserved} is not a layout this reader knows.");
				}

				// A file-supplied 64-bit offset. checked() makes an offset past
				// Int64.MaxValue throw instead of wrapping into a negative one.
				firstDirectory = checked((long)ReadUInt64(header.Slice(8, 8), byteOrder));
				break;

			default:
				throw new InvalidDataException($"TIFF: version word {version} is neither 42 nor 43.");
		}

		// The structure exists before its chain so ReadDirectory can fill the cache and ranges.
		// Directories stays empty, and Ifd0 throws, until it is set below.
		TiffStructure structure = new(stream, byteOrder, isBigTiff, length, Array.Empty<TiffDirectory>());
		List<TiffDirectory> directories = new();
		HashSet<long> visited = new();
		long offset = firstDirectory;

		while(offset != 0)
		{
			// The loop check runs before the length check, so a cycle is reported as a loop rather
			// than as an endless chain.
			if(!visited.Add(offset))
			{
				throw new InvalidDataException($"TIFF: the directory chain loops back to offset {offset}.");
			}

			if(directories.Count >= MaxChainLength)
			{
				throw new InvalidDataException("TIFF: the directory chain does not end.");
			}

			TiffDirectory directory = structure.ReadDirectory(offset);

			directories.Add(directory);
			offset = directory.NextOffset;
		}

		// A first-directory offset of zero skips the loop entirely.
		if(directories.Count == 0)
		{
			throw new InvalidDataException("TIFF: the header points at no directory.");
		}

		structure.Directories = directories;

		return structure;
	}

	/// <summary>
	/// This counts the chain and pointer-reached directories together.
	/// </summary>
	public const int MaxDirectories = 4096;

	/// <summary>The directory at <paramref name="offset"/>.</summary>
	/// <exception cref="InvalidDataException">
	/// The directory is outside the file, runs past its end, or claims more entries than the
	/// format can hold given the bytes that follow it.
	/// </exception>
	public TiffDirectory ReadDirectory(long offset)
	{
		// The cache lookup must come before the overlap check. A second read of the same offset
		// would otherwise overlap its own recorded range and throw.
		if(_directoriesRead.TryGetValue(offset, out TiffDirectory? cached))
		{
			return cached;
		}

		// The first check only needs the count field: 2 bytes in classic TIFF and 8 in BigTIFF.
		// The full listing is checked once its count is known.
		if(!LiesInside(offset, (ulong)(IsBigTiff ? sizeof(ulong) : sizeof(ushort))))
		{
			throw new InvalidDataException($"TIFF: directory offset {offset} is outside the file ({Length} bytes).");
		}

		_stream.Position = offset;
		ulong count;

		if(IsBigTiff)
		{
			Span<byte> countBytes = stackalloc byte[8];

			ReadExactly(countBytes);
			count = ReadUInt64(countBytes, ByteOrder);
		}
		else
		{
			Span<byte> countBytes = stackalloc byte[2];

			ReadExactly(countBytes);
			count = ReadUInt16(countBytes, ByteOrder);
		}

		// A 16-bit count already caps classic directories at 65535 entries; BigTIFF's
		// 64-bit count is capped here.
		if(count > MaxEntriesPerDirectory)
		{
			throw new InvalidDataException($"TIFF: a directory at {offset} claims {count} entries.");
		}

		// Count ≤ 65535, so the product stays far below Int64.MaxValue.
		long listing = (long)count * EntrySize + OffsetSize;
		// The position now sits just past the count field, where the first entry starts.
		long listingStart = _stream.Position;

		if(listingStart + listing > Length)
		{
			throw new InvalidDataException($"TIFF: the directory at {offset} runs past the end of the file.");
		}

		// This limit covers every directory read by this instance, the chain and pointer targets
		// alike.
		if(_entriesRead + (long)count > MaxTotalEntries)
		{
			throw new InvalidDataException($"TIFF: the directories hold more than {MaxTotalEntries} entries between them.");
		}

		(long directoryStart, long directoryEnd) range = (offset, listingStart + listing);

		foreach((long Start, long End) paired in _directoryRanges)
		{
			if(range.directoryStart < paired.End && paired.Start < range.directoryEnd)
			{
				throw new InvalidDataException($"TIFF: the directory at {offset} overlaps the one at {paired.Start}.");
			}
		}

		byte[] directory = new byte[listing];

		ReadExactly(directory);

		List<TiffEntry> entries = new((int)count);

		for(int index = 0; index < (int)count; index++)
		{
			int start = index * EntrySize;
			Span<byte> raw = directory.AsSpan(start, EntrySize);
			ushort tag = ReadUInt16(raw.Slice(0, 2), ByteOrder);
			TiffDataType type = (TiffDataType)ReadUInt16(raw.Slice(2, 2), ByteOrder);
			ulong valueCount = IsBigTiff ? ReadUInt64(raw.Slice(4, 8), ByteOrder) : ReadUInt32(raw.Slice(4, 4), ByteOrder);
			Span<byte> valueOrOffset = IsBigTiff ? raw.Slice(12, 8) : raw.Slice(8, 4);
			int elementSize = TypeSize(type);

			if(elementSize == 0)
			{
				// Unknown types pass through whole, so a round trip keeps what it carries.
				entries.Add(new(tag, type, valueCount, listingStart + start, 0, valueOrOffset.ToArray()));
				continue;
			}

			// A count the file could not hold throws before its byte length is worked out.
			if(valueCount > (ulong)Length / (ulong)elementSize + 1)
			{
				throw new InvalidDataException($"TIFF: tag {tag} at {listingStart + start} claims {valueCount} values, more than the file can hold.");
			}

			// A value is inline when its bytes fit the offset field. In classic TIFF, two Shorts
			// (4 bytes) are inline, but three (6 bytes) are read from an offset.
			if(valueCount * (ulong)elementSize <= (ulong)OffsetSize)
			{
				entries.Add(new(tag, type, valueCount, listingStart + start, 0, valueOrOffset.ToArray()));
				continue;
			}

			// The value bytes themselves are read where the caller asks for them, limited
			// even then.
			long valueOffset = IsBigTiff ? checked((long)ReadUInt64(valueOrOffset, ByteOrder)) : ReadUInt32(valueOrOffset, ByteOrder);
			entries.Add(new(tag, type, valueCount, listingStart + start, valueOffset, null));
		}

		// The next-directory offset directly follows the last entry.
		Span<byte> next = directory.AsSpan((int)count * EntrySize, OffsetSize);

		// A 64-bit next offset, checked: one pointing past Int64.MaxValue throws here, not
		// later as a bounds-check surprise.
		long nextOffset = IsBigTiff ? checked((long)ReadUInt64(next, ByteOrder)) : ReadUInt32(next, ByteOrder);

		TiffDirectory result = new(offset, entries, nextOffset);

		// State is updated only once the whole directory has parsed, so a directory that throws
		// leaves no count, range or cache entry behind.
		_entriesRead += (long)count;
		_directoryRanges.Add(range);
		_directoriesRead[offset] = result;

		return result;
	}

	/// <summary>
	/// Reads every directory an inspection could reach, following the standard chain and
	/// the pointer tags that lead to further directories, and bounds-checks every offset.
	/// </summary>
	/// <remarks>
	/// The chain itself was already bounds-checked as it was read, so its directories are
	/// only visited again, not re-read.
	/// </remarks>
	/// <exception cref="InvalidDataException">
	/// Any directory or referenced value lies outside the file, the directories hold more
	/// entries than any file should, the graph loops, or it holds more than
	/// <see cref="MaxDirectories"/> directories.
	/// </exception>
	public void ValidateGraph()
	{
		HashSet<long> visited = new();
		// The chain directories are queued too, so their pointer tags are followed.
		List<TiffDirectory> reached = new(Directories);
		Queue<TiffDirectory> pending = new(Directories);

		void Reach(long offset, string how)
		{
			if(!LiesInside(offset, 1))
			{
				throw new InvalidDataException($"TIFF: {how} leads outside the file.");
			}

			if(!visited.Add(offset))
			{
				throw new InvalidDataException($"TIFF: {how} leads back to the directory at {offset}.");
			}

			if(visited.Count > MaxDirectories)
			{
				throw new InvalidDataException($"TIFF: the file has more than {MaxDirectories} directories.");
			}

			TiffDirectory directory = ReadDirectory(offset);

			reached.Add(directory);
			pending.Enqueue(directory);
		}

		// The standard chain is already known to be bounds-checked; it counts toward the
		// total directory limit too, but its own NextOffset must not be followed again.
		foreach(TiffDirectory directory in Directories)
		{
			// Seeding the chain's offsets means a pointer tag leading back into the chain is
			// reported as a loop. These offsets also count toward MaxDirectories.
			visited.Add(directory.Offset);
		}

		HashSet<long> standardOffsets = Directories.Select(d => d.Offset).ToHashSet();

		while(pending.Count > 0)
		{
			TiffDirectory directory = pending.Dequeue();

			// The standard chain's next pointers were already followed in Read. Only directories
			// reached through pointer tags have their NextOffset followed here.
			if(!standardOffsets.Contains(directory.Offset) && directory.NextOffset != 0)
			{
				Reach(directory.NextOffset, $"the next-directory pointer of the directory at {directory.Offset}");
			}

			HashSet<ushort> tags = new();

			foreach(TiffEntry entry in directory.Entries)
			{
				// ReadDirectory does not itself promise a directory has no repeated tag;
				// Find returns only the first entry for a tag.
				if(!tags.Add(entry.Tag))
				{
					throw new InvalidDataException($"TIFF: the directory at {directory.Offset} holds tag {entry.Tag} more than once.");
				}
			}

			foreach(TiffEntry entry in directory.Entries)
			{
				bool isPointer = entry.Tag is TiffTag.ExifIfd or TiffTag.GpsIfd or TiffTag.SubIfds or TiffTag.InteropIfd;

				// A pointer must hold 32- or 64-bit offsets.
				if(isPointer && entry.Type is not (TiffDataType.Long or TiffDataType.Ifd or TiffDataType.Long8 or TiffDataType.Ifd8))
				{
					throw new InvalidDataException($"TIFF: pointer tag {entry.Tag} has type {entry.Type}.");
				}

				// An unknown type has no element size, so there is no byte length to check.
				if(!IsKnownType(entry.Type))
				{
					continue;
				}

				// Bounds are checked here, before ReadUnsigned reads a pointer's offsets from the
				// stream.
				if(!entry.IsInline && !LiesInside(entry.ValueOffset, entry.ByteLength))
				{
					throw new InvalidDataException($"TIFF: the value of tag {entry.Tag} in the directory at {directory.Offset} lies outside the file.");
				}

				if(!isPointer)
				{
					continue;
				}

				if(entry.Count == 0)
				{
					throw new InvalidDataException($"TIFF: pointer tag {entry.Tag} holds no offset.");
				}

				// Only SubIFDs may point at several directories.
				if(entry.Tag != TiffTag.SubIfds && entry.Count != 1)
				{
					throw new InvalidDataException($"TIFF: pointer tag {entry.Tag} holds {entry.Count} offsets where the format has one.");
				}

				// Bounds the offsets array the next loop materialises.
				if(entry.Count > MaxDirectories)
				{
					throw new InvalidDataException($"TIFF: pointer tag {entry.Tag} claims {entry.Count} directories.");
				}

				foreach(ulong target in ReadUnsigned(entry))
				{
					if(target == 0)
					{
						continue;
					}

					// A target above Int64.MaxValue cannot be cast to a long offset without going
					// negative.
					if(target > long.MaxValue)
					{
						throw new InvalidDataException($"TIFF: pointer tag {entry.Tag} leads outside the file.");
					}

					Reach((long)target, $"pointer tag {entry.Tag} in the directory at {directory.Offset}");
				}
			}
		}

		ReachedDirectories = reached;
	}

	/// <summary>The value bytes of <paramref name="entry"/>, at most <paramref name="maxBytes"/> of them.</summary>
	/// <exception cref="InvalidDataException">
	/// The value runs past the end of the file, or claims more bytes than is taken.
	/// </exception>
	public byte[] ReadValueBytes(TiffEntry entry, int maxBytes)
	{
		ulong byteLength = entry.ByteLength;

		if(byteLength > (ulong)maxBytes)
		{
			throw new InvalidDataException($"TIFF: tag {entry.Tag} holds {byteLength} bytes, more than the {maxBytes} this reader will take.");
		}

		if(entry.Inline is not null)
		{
			// Inline holds 4 or 8 bytes, and for a known type ByteLength never exceeds that. An
			// unknown type has a ByteLength of zero, so it yields an empty array.
			return entry.Inline.AsSpan(0, (int)byteLength).ToArray();
		}

		if(!LiesInside(entry.ValueOffset, byteLength))
		{
			throw new InvalidDataException($"TIFF: the value of tag {entry.Tag} at {entry.ValueOffset} runs past the end of the file.");
		}

		byte[] bytes = new byte[byteLength];

		_stream.Position = entry.ValueOffset;
		ReadExactly(bytes);

		return bytes;
	}

	/// <summary>The unsigned integers an entry holds, whatever the width they were written in.</summary>
	/// <exception cref="InvalidDataException">
	/// The entry's type is not an unsigned integer type or the value lies outside the file.
	/// </exception>
	public ulong[] ReadUnsigned(TiffEntry entry)
	{
		int elementSize = TypeSize(entry.Type);

		if(entry.Type is not (TiffDataType.Short or TiffDataType.Long or TiffDataType.Ifd or TiffDataType.Long8 or TiffDataType.Ifd8))
		{
			throw new InvalidDataException($"TIFF: tag {entry.Tag} has type {entry.Type}, not an unsigned integer.");
		}

		// The 1 MiB limit also bounds the array below: at most 131072 eight-byte values or 524288
		// Shorts.
		byte[] value = ReadValueBytes(entry, 1 << 20);
		ulong[] result = new ulong[entry.Count];

		for(int index = 0; index < result.Length; index++)
		{
			// Each element is read at its own width and widened, so a Short occupies 2 bytes of
			// the value.
			result[index] = ReadUnsigned(value.AsSpan(index * elementSize, elementSize), ByteOrder);
		}

		return result;
	}

	/// <summary>The ASCII string an entry holds, the terminating zero and padding removed.</summary>
	public string ReadAscii(TiffEntry entry, int maxBytes = 1 << 16)
	{
		byte[] value = ReadValueBytes(entry, maxBytes);
		int terminator = Array.IndexOf(value, (byte)0);

		// Decoding stops at the first zero, so the terminator and any padding after it are
		// dropped.
		return System.Text.Encoding.UTF8.GetString(value, 0, terminator < 0 ? value.Length : terminator);
	}

	/// <summary>
	/// An unsigned integer in <paramref name="order"/>, whatever type the entry that
	/// carries it declares.
	/// </summary>
	public static ulong ReadUnsigned(ReadOnlySpan<byte> bytes, TiffByteOrder order)
	{
		return bytes.Length switch
		{
			sizeof(ushort) => ReadUInt16(bytes, order),
			sizeof(uint) => ReadUInt32(bytes, order),
			sizeof(ulong) => ReadUInt64(bytes, order),

			_ => throw new ArgumentException("Unsigned integers are 2, 4 or 8 bytes.", nameof(bytes)),
		};
	}

	/// <summary>A 16-bit unsigned integer in <paramref name="order"/>.</summary>
	public static ushort ReadUInt16(ReadOnlySpan<byte> bytes, TiffByteOrder order)
	{
		return order == TiffByteOrder.BigEndian
			? BinaryPrimitives.ReadUInt16BigEndian(bytes)
			: BinaryPrimitives.ReadUInt16LittleEndian(bytes);
	}

	/// <summary>A 32-bit unsigned integer in <paramref name="order"/>.</summary>
	public static uint ReadUInt32(ReadOnlySpan<byte> bytes, TiffByteOrder order)
	{
		return order == TiffByteOrder.BigEndian
			? BinaryPrimitives.ReadUInt32BigEndian(bytes)
			: BinaryPrimitives.ReadUInt32LittleEndian(bytes);
	}

	/// <summary>A 64-bit unsigned integer in <paramref name="order"/>.</summary>
	public static ulong ReadUInt64(ReadOnlySpan<byte> bytes, TiffByteOrder order)
	{
		return order == TiffByteOrder.BigEndian
			? BinaryPrimitives.ReadUInt64BigEndian(bytes)
			: BinaryPrimitives.ReadUInt64LittleEndian(bytes);
	}

	/// <summary>
	/// Stream.Read may return fewer bytes than asked for, so reading repeats until the buffer is
	/// full. A return of zero means the file ended early.
	/// </summary>
	private void ReadExactly(Span<byte> buffer)
	{
		int read = 0;

		while(read < buffer.Length)
		{
			int step = _stream.Read(buffer[read..]);

			if(step <= 0)
			{
				throw new InvalidDataException("TIFF: the file ended inside a structure it declared.");
			}

			read += step;
		}
	}
}
