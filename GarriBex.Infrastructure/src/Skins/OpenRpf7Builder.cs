/*
 * Builds a flat, unencrypted RPF7 package from a set of source files, then checks the result
 * before it replaces the destination. BuildAsync first works out the whole layout in memory: the
 * sanitized and sorted names, the name table with each entry's offset, each file's size, whether
 * it carries the resource header and its flags, and the sector where each file starts. It then
 * writes the header, the root entry, the file entries and the name table to a temporary file. It
 * pads to the data area and copies each file to its sector. VerifyFlatArchiveAsync rereads that
 * temporary file, and the file is moved over the output path only if the check passes.
 */
using System.Buffers.Binary;
using System.Text;

namespace GarriBex.Infrastructure.Skins;

/// <summary>
/// Cria um pacote RPF7 sem criptografia (OPEN) e sem subdiretórios para substituir uma skin:
///   - Todo arquivo é armazenado diretamente na raiz do pacote;
///   - Cada arquivo começa em um limite de setor de 512 bytes.
/// </summary>
internal static class OpenRpf7Builder
{
    private const uint Rpf7 = 0x5250_4637; // RPF7
    private const uint Open = 0x4E45_504F; // OPEN
    private const uint DirectoryMarker = 0x7FFF_FF00;
    /// <summary>
    /// Files start on multiples of this size, and the sector fields in each entry count in these
    /// units.
    /// </summary>
    private const int Sector = 512;

    public static async Task BuildAsync(string outputPath, IEnumerable<Source> sources, CancellationToken ct = default)
    {
        // Sources whose path does not exist are dropped without an error. Names are reduced to a
        // bare file name and sorted ignoring case, so entry order does not depend on input order.
        var items = sources
            .Where(x => File.Exists(x.Path))
            .Select(x => new Item(SanitizeArchiveName(x.Name), Path.GetFullPath(x.Path)))
            .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // The comparison ignores case, so "A.ytd" and "a.ytd" count as duplicates.
        if (items.Select(x => x.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != items.Length)
            throw new InvalidOperationException("O pacote contém nomes de arquivos duplicados.");

        // The table starts with one zero byte, the empty name that the root entry reaches with
        // offset 0, so the first file name sits at offset 1.
        var names = new List<byte> { 0 };
        foreach (var item in items)
        {
            if (names.Count > ushort.MaxValue)
                throw new InvalidOperationException("Tabela de nomes RPF excedeu o limite suportado.");
            // The offset is taken before the name is appended, so it points at the name's first
            // byte. For names "a.ytd" and "b.yft" the offsets are 1 and 7, and the table ends up
            // 13 bytes long.
            item.NameOffset = checked((ushort)names.Count);
            names.AddRange(Encoding.UTF8.GetBytes(item.Name));
            names.Add(0);

            item.Length = new FileInfo(item.Path).Length;
            item.IsResource = await IsResourceAsync(item.Path, ct);
            if (item.IsResource)
            {
                // Resources keep their length in a 24-bit field, so anything over 0xFFFFFF bytes
                // is rejected; other files use the 32-bit length field checked below.
                if (item.Length > 0x00FF_FFFF)
                    throw new InvalidOperationException($"Recurso {item.Name} excede 16 MiB e não cabe no campo RPF7 de 24 bits.");
                (item.SystemFlags, item.GraphicsFlags) = await ReadResourceFlagsAsync(item.Path, ct);
            }
            else if (item.Length > uint.MaxValue)
            {
                throw new InvalidOperationException($"Arquivo {item.Name} é grande demais para o pacote RPF7.");
            }
        }

        // One entry for the root directory plus one per file.
        var entryCount = 1 + items.Length;
        const int tocLength = 16;
        // The header takes 16 bytes, plus 16 per entry, plus the name table. With the two names
        // above this is 16 + 3*16 + 13 = 77, which aligns up to 512, so the first file lands at
        // sector 1.
        var namesUnaligned = 16L + entryCount * tocLength + names.Count;
        var dataStart = Align(namesUnaligned, Sector);
        var cursor = dataStart;
        foreach (var item in items)
        {
            // Each file takes the current sector, and the cursor then moves past the file's length
            // rounded up. A 1000-byte file at sector 1 moves the cursor from 512 to 1536, so the
            // next file starts at sector 3.
            item.SectorOffset = checked((int)(cursor / Sector));
            // Bit 23 of the location field marks a resource, so the sector number must stay below
            // it.
            if (item.SectorOffset >= 0x0080_0000)
                throw new InvalidOperationException("Pacote RPF7 excede o endereço de setor suportado.");
            cursor = Align(cursor + item.Length, Sector);
        }

        var directory = Path.GetDirectoryName(outputPath);
        if (string.IsNullOrWhiteSpace(directory)) throw new InvalidOperationException("Destino RPF inválido.");
        Directory.CreateDirectory(directory);
        // Writing to a side file leaves any existing output untouched until the new package passes
        // verification.
        var tempPath = outputPath + ".tmp";

        try
        {
            // Clears a leftover temporary file; if that deletion fails, the CreateNew open below
            // throws instead of reusing the file.
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { /* ignore */ }

            await using (var output = new FileStream(tempPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None,
                131_072, FileOptions.Asynchronous | FileOptions.SequentialScan | FileOptions.WriteThrough))
            {
                using (var bw = new BinaryWriter(output, Encoding.UTF8, leaveOpen: true))
                {
                    // BinaryWriter writes little-endian, which matches the reads in
                    // VerifyFlatArchiveAsync. The header holds the magic, the entry count, the
                    // name table length and the encryption tag.
                    bw.Write(Rpf7);
                    bw.Write((uint)entryCount);
                    bw.Write((uint)names.Count);
                    bw.Write(Open);
                    // Entrada raiz RPF7: offset de nome zero, marcador de diretório,
                    // índice da primeira entrada e número de arquivos na raiz.
                    bw.Write(0u);
                    bw.Write(DirectoryMarker);
                    bw.Write(1u);
                    bw.Write((uint)items.Length);

                    foreach (var item in items)
                        WriteEntry(bw, item);

                    // The name table directly follows the entries, and the offsets stored in them
                    // were computed for exactly this byte sequence.
                    bw.Write(names.ToArray());
                    // The writer leaves the stream open, so its buffer is flushed before padding
                    // goes to the stream directly.
                    bw.Flush();
                }

                // Zero-fills from the end of the name table up to the first file's sector.
                await PadToAsync(output, dataStart, ct);
                foreach (var item in items)
                {
                    var sectorPosition = item.SectorOffset * (long)Sector;
                    // After padding, the stream normally already sits at the computed sector, so
                    // the seek happens only when the two differ.
                    if (output.Position != sectorPosition) output.Position = sectorPosition;

                    await using var source = new FileStream(item.Path, FileMode.Open, FileAccess.Read, FileShare.Read,
                        131_072, FileOptions.Asynchronous | FileOptions.SequentialScan);
                    await source.CopyToAsync(output, 131_072, ct);
                    // Pads each file's tail to a sector boundary, so the next copy starts where
                    // its SectorOffset says.
                    await PadToAsync(output, Align(output.Position, Sector), ct);
                }
                await output.FlushAsync(ct);
                // Flush(true) asks the operating system to write the data to disk before the file
                // is verified and moved.
                output.Flush(true);
            }

            // Runs after the output stream is disposed and reopens the temporary file for reading.
            await VerifyFlatArchiveAsync(tempPath, items.Select(x => x.Name).ToArray(), ct);
            File.Move(tempPath, outputPath, overwrite: true);
        }
        finally
        {
            // After a successful move there is nothing to delete here; after any failure this
            // removes the partial package.
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { /* ignore */ }
        }
    }

    /// <summary>
    /// Expected names pass through the same sanitizing as in BuildAsync, so they compare against
    /// the names actually stored.
    /// </summary>
    public static Task VerifyAsync(string path, IEnumerable<string> expectedNames, CancellationToken ct = default)
        => VerifyFlatArchiveAsync(path, expectedNames.Select(SanitizeArchiveName).ToArray(), ct);

    /// <summary>
    /// Each entry takes 16 bytes: a 2-byte name offset, two 24-bit fields and two 32-bit fields. A
    /// resource entry holds its length, its sector with bit 23 set, and the two flag words from its
    /// header. Other entries hold zero, the sector, the 32-bit length and zero.
    /// </summary>
    private static void WriteEntry(BinaryWriter bw, Item item)
    {
        bw.Write(item.NameOffset);
        if (item.IsResource)
        {
            WriteUInt24(bw, checked((int)item.Length));
            WriteUInt24(bw, item.SectorOffset | 0x0080_0000);
            bw.Write(item.SystemFlags);
            bw.Write(item.GraphicsFlags);
        }
        else
        {
            WriteUInt24(bw, 0);
            WriteUInt24(bw, item.SectorOffset);
            bw.Write(checked((uint)item.Length));
            bw.Write(0u);
        }
    }

    private static async Task<bool> IsResourceAsync(string path, CancellationToken ct)
    {
        var header = new byte[4];
        await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 16, FileOptions.Asynchronous | FileOptions.SequentialScan);
        var read = await input.ReadAsync(header, ct);
        // A file shorter than four bytes is treated as a plain file.
        return read == 4 && header[0] == (byte)'R' && header[1] == (byte)'S' && header[2] == (byte)'C' && header[3] == 0x37;
    }

    private static async Task<(uint SystemFlags, uint GraphicsFlags)> ReadResourceFlagsAsync(string path, CancellationToken ct)
    {
        var header = new byte[16];
        await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 32, FileOptions.Asynchronous | FileOptions.SequentialScan);
        // A resource shorter than 16 bytes raises EndOfStreamException here; the words at offsets
        // 8 and 12 become the system and graphics flags.
        await ReadExactlyAsync(input, header, ct);
        return (
            BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(8, 4)),
            BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(12, 4)));
    }

    /// <summary>
    /// Checks the header, the root entry, each name and each data range against the file size, and
    /// that the names match the expected set ignoring case and order. File contents are not
    /// compared.
    /// </summary>
    private static async Task VerifyFlatArchiveAsync(string path, IReadOnlyCollection<string> expectedNames, CancellationToken ct)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("Arquivo RPF gerado não foi encontrado.", path);
        var header = new byte[16];
        await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 65_536, FileOptions.Asynchronous | FileOptions.SequentialScan);
        await ReadExactlyAsync(input, header, ct);

        var magic = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(0, 4));
        var toc = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4, 4));
        var nameTableLength = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(8, 4));
        var open = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(12, 4));
        if (magic != Rpf7) throw new InvalidDataException("RPF7 gerado possui assinatura inválida.");
        if (open != Open) throw new InvalidDataException("RPF7 gerado não está no formato OPEN esperado.");

        var expectedToc = checked((uint)expectedNames.Count + 1);
        if (toc != expectedToc)
            throw new InvalidDataException($"RPF7 gerado contém {toc - 1} arquivo(s), mas eram esperados {expectedNames.Count}.");
        // The upper bound keeps the table within the range that 16-bit name offsets can address.
        if (nameTableLength == 0 || nameTableLength > 65_536)
            throw new InvalidDataException("Tabela de nomes RPF7 inválida.");

        var entryCount = checked((int)toc);
        var entriesBytesLength = checked(entryCount * 16);
        var entries = new byte[entriesBytesLength];
        await ReadExactlyAsync(input, entries, ct);
        var names = new byte[checked((int)nameTableLength)];
        await ReadExactlyAsync(input, names, ct);

        if (BinaryPrimitives.ReadUInt32LittleEndian(entries.AsSpan(0, 4)) != 0 ||
            BinaryPrimitives.ReadUInt32LittleEndian(entries.AsSpan(4, 4)) != DirectoryMarker ||
            BinaryPrimitives.ReadUInt32LittleEndian(entries.AsSpan(8, 4)) != 1 ||
            (int)BinaryPrimitives.ReadUInt32LittleEndian(entries.AsSpan(12, 4)) != expectedNames.Count)
            throw new InvalidDataException("Diretório raiz do RPF7 gerado é inválido.");

        var actualNames = new List<string>(expectedNames.Count);
        // Recomputes the start of the data area as BuildAsync does, so any entry pointing into the
        // header, the entries or the names is rejected.
        var dataStart = Align(16L + entriesBytesLength + nameTableLength, Sector);
        // Starts at 1 to skip the root entry.
        for (var i = 1; i < entryCount; i++)
        {
            var offset = checked(i * 16);
            var nameOffset = BinaryPrimitives.ReadUInt16LittleEndian(entries.AsSpan(offset, 2));
            if (nameOffset >= names.Length) throw new InvalidDataException("Offset de nome RPF7 fora da tabela.");
            var end = nameOffset;
            while (end < names.Length && names[end] != 0) end++;
            if (end == names.Length) throw new InvalidDataException("Nome RPF7 sem terminador NUL.");
            var entryName = Encoding.UTF8.GetString(names, nameOffset, end - nameOffset);
            if (string.IsNullOrWhiteSpace(entryName)) throw new InvalidDataException("Entrada RPF7 sem nome.");
            actualNames.Add(entryName);

            // The location sits in bytes 5 to 7 of the entry. Bytes 01 00 80 give 0x800001, which
            // is a resource at sector 1, byte 512.
            var locationField = ReadUInt24(entries.AsSpan(offset + 5, 3));
            var isResource = (locationField & 0x0080_0000) != 0;
            var sectorOffset = locationField & 0x007F_FFFF;
            var position = sectorOffset * (long)Sector;
            var length = isResource
                ? (long)ReadUInt24(entries.AsSpan(offset + 2, 3))
                : BinaryPrimitives.ReadUInt32LittleEndian(entries.AsSpan(offset + 8, 4));
            if (position < dataStart)
                throw new InvalidDataException($"Entrada RPF7 '{entryName}' aponta para dentro da tabela de metadados.");
            // Math.Max keeps the remaining byte count from going negative when the position lies
            // past the end.
            if (position > input.Length || length > Math.Max(0, input.Length - position))
                throw new InvalidDataException($"Entrada RPF7 '{entryName}' ultrapassa o tamanho físico do arquivo.");
        }
        if (actualNames.Distinct(StringComparer.OrdinalIgnoreCase).Count() != actualNames.Count)
            throw new InvalidDataException("RPF7 contém nomes duplicados.");

        var expected = expectedNames.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
        var actual = actualNames.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
        // Both lists are sorted first, so only membership matters, not order.
        if (!expected.SequenceEqual(actual, StringComparer.OrdinalIgnoreCase))
            throw new InvalidDataException("O RPF7 gerado não contém exatamente todos os arquivos esperados.");
    }

    /// <summary>
    /// ReadAsync may return fewer bytes than asked, so this loops until the buffer is full; a zero
    /// return means the stream ended early.
    /// </summary>
    private static async Task ReadExactlyAsync(Stream stream, byte[] buffer, CancellationToken ct)
    {
        var offset = 0;
        while (offset < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(offset, buffer.Length - offset), ct);
            if (read <= 0) throw new EndOfStreamException("Fim inesperado ao validar arquivo RPF7.");
            offset += read;
        }
    }

    private static int ReadUInt24(ReadOnlySpan<byte> value)
    {
        if (value.Length < 3) throw new ArgumentException("São necessários três bytes.", nameof(value));
        // Little-endian: the bytes 00 02 00 give 512.
        return value[0] | (value[1] << 8) | (value[2] << 16);
    }

    private static void WriteUInt24(BinaryWriter bw, int value)
    {
        if (value < 0 || value > 0x00FF_FFFF) throw new ArgumentOutOfRangeException(nameof(value));
        bw.Write((byte)value);
        bw.Write((byte)(value >> 8));
        bw.Write((byte)(value >> 16));
    }

    /// <summary>
    /// Rounds up to the next multiple of block: 600 gives 1024, 512 stays 512, and 0 stays 0.
    /// </summary>
    private static long Align(long value, int block) => ((value + block - 1) / block) * block;

    private static async Task PadToAsync(Stream stream, long position, CancellationToken ct)
    {
        if (stream.Position >= position) return;
        // The buffer is capped at one sector, so large gaps are written in 512-byte chunks.
        var zeros = new byte[Math.Min(Sector, checked((int)(position - stream.Position)))];
        while (stream.Position < position)
        {
            var count = (int)Math.Min(zeros.Length, position - stream.Position);
            await stream.WriteAsync(zeros.AsMemory(0, count), ct);
        }
    }

    private static string SanitizeArchiveName(string name)
    {
        // Null becomes empty and is rejected, and directory parts are dropped, so "skins/a.ytd"
        // becomes "a.ytd". The slash checks reject any name where GetFileName left a separator in
        // place.
        var fileName = Path.GetFileName(name ?? "").Trim();
        if (string.IsNullOrWhiteSpace(fileName) || fileName.Contains('/') || fileName.Contains('\\'))
            throw new InvalidOperationException("Nome de arquivo RPF inválido.");
        return fileName;
    }

    internal sealed record Source(string Name, string Path);

    /// <summary>
    /// Mutable because BuildAsync fills it in stages. The first pass sets NameOffset, Length,
    /// IsResource and the flags, the second pass sets SectorOffset, and WriteEntry reads them all.
    /// </summary>
    private sealed class Item(string name, string path)
    {
        public string Name { get; } = name;
        public string Path { get; } = path;
        public ushort NameOffset { get; set; }
        public long Length { get; set; }
        public int SectorOffset { get; set; }
        public bool IsResource { get; set; }
        public uint SystemFlags { get; set; }
        public uint GraphicsFlags { get; set; }
    }
}
