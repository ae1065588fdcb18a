/*
 * Turns a text prompt into the fixed-length token id, attention mask and position arrays that a
 * CLIP text model takes. The constructor loads the vocabulary and the merge ranks once. Encode
 * cleans the text, splits it into words with WordPattern, maps each word's UTF-8 bytes to
 * characters through ByteToUnicode, and asks Bpe for the word's sub-word symbols, which it then
 * looks up in the vocabulary. Bpe keeps its results per mapped word in a lock-guarded cache that
 * all calls share.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SytaRio.Services;

/// <summary>
/// The byte-level BPE tokenizer of CLIP, read from the model's <c>vocab.json</c> (token to id) and
/// <c>merges.txt</c> (one merge a line, best first). Text is lower-cased with whitespace collapsed;
/// the last symbol of every word carries the <c>&lt;/w&gt;</c> end-of-word mark.
/// </summary>
public sealed class ClipTokenizer
{
    private const string StartToken = "<|startoftext|>";
    private const string EndToken = "<|endoftext|>";
    private const string EndOfWord = "</w>";

    /// <summary>
    /// Splits cleaned text into the literal special tokens, contraction suffixes, runs of letters,
    /// single digits and runs of other non-space characters; for example "it's 42!" gives "it",
    /// "'s", "4", "2", "!".
    /// </summary>
    private static readonly Regex WordPattern = new(
        @"<\|startoftext\|>|<\|endoftext\|>|'s|'t|'re|'ve|'m|'ll|'d|[\p{L}]+|[\p{N}]|[^\s\p{L}\p{N}]+",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex Whitespace = new(@"\s+", RegexOptions.Compiled);
    /// <summary>
    /// Built once for the type and indexed by byte value.
    /// </summary>
    private static readonly char[] ByteToUnicode = BuildByteToUnicode();

    private readonly Dictionary<string, int> _vocabulary;
    /// <summary>
    /// Maps a merge pair to its rank; Bpe merges a pair with a lower rank earlier.
    /// </summary>
    private readonly Dictionary<(string, string), int> _mergeRanks = new();
    /// <summary>
    /// Bpe results keyed by the byte-mapped word, read and written only under _cacheGate.
    /// </summary>
    private readonly Dictionary<string, string[]> _cache = new(StringComparer.Ordinal);
    private readonly object _cacheGate = new();
    private readonly int _startTokenId;
    private readonly int _endTokenId;

    public ClipTokenizer(string vocabPath, string mergesPath)
    {
        _vocabulary = JsonSerializer.Deserialize<Dictionary<string, int>>(File.ReadAllText(vocabPath))
            ?? throw new InvalidDataException($"The CLIP vocabulary '{vocabPath}' is empty.");

        // Ranks follow the order of the kept lines. A repeated pair keeps its first rank but still
        // uses up a number, because rank++ runs whether or not TryAdd succeeds.
        var rank = 0;
        foreach (var line in File.ReadLines(mergesPath))
        {
            // Skips the version header and blank lines.
            if (line.StartsWith("#version", StringComparison.Ordinal) || string.IsNullOrWhiteSpace(line))
                continue;

            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // A line that does not split into exactly two symbols is skipped without taking a
            // rank.
            if (parts.Length != 2)
                continue;

            _mergeRanks.TryAdd((parts[0], parts[1]), rank++);
        }

        // Both special ids must exist, because every encoding opens with the start id and closes
        // with the end id.
        if (!_vocabulary.TryGetValue(StartToken, out _startTokenId) || !_vocabulary.TryGetValue(EndToken, out _endTokenId))
            throw new InvalidDataException($"The CLIP vocabulary '{vocabPath}' lacks the start or end token.");
    }

    public EncodedClipText Encode(string text, int contextLength)
    {
        ArgumentNullException.ThrowIfNull(text);
        // The minimum is 2 so that the start and end ids always fit.
        ArgumentOutOfRangeException.ThrowIfLessThan(contextLength, 2);

        var ids = new List<long> { _startTokenId };
        // HTML entities are decoded before whitespace is collapsed, so "&amp;" reaches the word
        // pattern as "&".
        var cleaned = Whitespace.Replace(WebUtility.HtmlDecode(text), " ").Trim().ToLowerInvariant();
        foreach (Match match in WordPattern.Matches(cleaned))
        {
            var word = match.Value;
            if (word == StartToken || word == EndToken)
            {
                ids.Add(word == StartToken ? _startTokenId : _endTokenId);
                continue;
            }

            // Each UTF-8 byte becomes one character, so any byte sequence can be spelled in the
            // vocabulary. For example, "é" is the bytes 0xC3 0xA9; both lie in the printable
            // ranges, so it maps to the two characters with those code points.
            var mapped = new StringBuilder();
            foreach (var b in Encoding.UTF8.GetBytes(word))
                mapped.Append(ByteToUnicode[b]);

            foreach (var symbol in Bpe(mapped.ToString()))
            {
                // A symbol absent from the vocabulary is dropped, not replaced by an unknown id.
                if (_vocabulary.TryGetValue(symbol, out var id))
                    ids.Add(id);
            }
        }

        // Too long a prompt is cut, and the end token still closes it.
        if (ids.Count > contextLength - 1)
            ids.RemoveRange(contextLength - 1, ids.Count - (contextLength - 1));
        // With contextLength 77, ids were cut to 76 entries (the start id plus 75 tokens) just
        // above, so adding the end id gives at most 77.
        ids.Add(_endTokenId);

        // Slots past the real ids keep token id 0 and mask 0. Position ids run from 0 to
        // contextLength−1 in every slot, padding included.
        var tokenIds = new long[contextLength];
        var attentionMask = new long[contextLength];
        var positionIds = new long[contextLength];
        for (var i = 0; i < contextLength; i++)
        {
            positionIds[i] = i;
            if (i < ids.Count)
            {
                tokenIds[i] = ids[i];
                attentionMask[i] = 1;
            }
        }

        return new EncodedClipText
        {
            TokenIds = tokenIds,
            AttentionMask = attentionMask,
            TokenTypeIds = new long[contextLength],
            PositionIds = positionIds
        };
    }

    /// <summary>
    /// The cache is checked and filled under the lock, but the merging runs outside it. Two threads
    /// may therefore compute the same word, and the last one to finish stores its equal result.
    /// </summary>
    private string[] Bpe(string token)
    {
        lock (_cacheGate)
        {
            if (_cache.TryGetValue(token, out var cached))
                return cached;
        }

        var symbols = new List<string>(token.Length);
        for (var i = 0; i < token.Length - 1; i++)
            symbols.Add(token[i].ToString());
        // The token is never empty, because each regex match has at least one byte. The
        // end-of-word mark lets merges tell a word's last symbol apart from the same symbol inside
        // a word.
        symbols.Add(token[^1] + EndOfWord);

        // Each pass merges the adjacent pair with the lowest rank, at every non-overlapping
        // occurrence from left to right. For example, with symbols a, a, a</w> and only (a, a)
        // ranked, one pass gives aa, a</w>, and then the loop stops.
        while (symbols.Count > 1)
        {
            var bestRank = int.MaxValue;
            var bestIndex = -1;
            for (var i = 0; i < symbols.Count - 1; i++)
            {
                if (_mergeRanks.TryGetValue((symbols[i], symbols[i + 1]), out var rank) && rank < bestRank)
                {
                    bestRank = rank;
                    bestIndex = i;
                }
            }

            // No adjacent pair has a rank, so no further merge is possible.
            if (bestIndex < 0)
                break;

            var first = symbols[bestIndex];
            var second = symbols[bestIndex + 1];
            var merged = new List<string>(symbols.Count);
            for (var i = 0; i < symbols.Count; i++)
            {
                if (i < symbols.Count - 1 && symbols[i] == first && symbols[i + 1] == second)
                {
                    merged.Add(first + second);
                    i++;
                }
                else
                {
                    merged.Add(symbols[i]);
                }
            }

            symbols = merged;
        }

        var result = symbols.ToArray();
        lock (_cacheGate)
        {
            _cache[token] = result;
        }

        return result;
    }

    /// <summary>
    /// Maps every byte to a printable character: printable Latin-1 bytes stand for themselves, the
    /// rest take the code points from 256 upwards, in byte order.
    /// </summary>
    private static char[] BuildByteToUnicode()
    {
        var map = new char[256];
        // Unprintable bytes take 256, 257, and so on, in byte order. Bytes 0 through 32 are all
        // unprintable, so space (32) maps to 288.
        var next = 256;
        for (var b = 0; b < 256; b++)
        {
            // These ranges hold 188 bytes. That leaves 68 bytes to remap, so the highest code
            // point used is 323.
            var printable = (b >= '!' && b <= '~') || (b >= 0xA1 && b <= 0xAC) || (b >= 0xAE && b <= 0xFF);
            map[b] = printable ? (char)b : (char)next++;
        }

        return map;
    }
}
