using System.Runtime.CompilerServices;
using System.Text.Json;

namespace GalteNia.Extraction.Parsers;

/// <summary>
/// Streams the objects of a top-level JSON array held under the given key, one at a time, without
/// ever materialising the whole document. The read buffer grows only when a single object does not fit.
/// </summary>
public static class JsonArrayStream
{
    public static async IAsyncEnumerable<JsonElement> ObjectsAsync(
        Stream stream, string property, [EnumeratorCancellation] CancellationToken ct = default)
    {
        var buffer = new byte[64 * 1024];
        var filled = 0;
        var eof = false;
        var walk = new Walk { State = new JsonReaderState(new JsonReaderOptions { CommentHandling = JsonCommentHandling.Skip }) };
        var found = new List<JsonElement>();

        while (!eof)
        {
            // The buffer doubles only when a pending object left no free room, e.g. 64 KiB to 128
            // KiB for one object larger than 64 KiB.
            if (filled == buffer.Length)
            {
                Array.Resize(ref buffer, buffer.Length * 2);
            }

            var read = await stream.ReadAsync(buffer.AsMemory(filled), ct).ConfigureAwait(false);
            // A zero read marks end of input; Step then runs once more with final set so the
            // reader can finish its last tokens.
            if (read == 0)
            {
                eof = true;
            }

            filled += read;

            found.Clear();
            // Malformed or cut-short JSON throws a JsonException after the elements already
            // yielded, so the caller learns that the list is incomplete.
            var consumed = Step(buffer.AsSpan(0, filled), eof, ref walk, property, found);

            foreach (var element in found)
            {
                yield return element;
            }

            // Drop the consumed prefix; the object we stopped inside (if any) restarts next round.
            Buffer.BlockCopy(buffer, consumed, buffer, 0, filled - consumed);
            filled -= consumed;

            // Once the target array closes, the rest of the document is never read.
            if (walk.Done)
            {
                yield break;
            }
        }
    }

    private struct Walk
    {
        public JsonReaderState State;
        public bool PendingProperty;
        public bool InArray;
        public bool Done;
    }

    /// <summary>Reads until the buffer is exhausted; returns how many bytes are fully consumed.</summary>
    private static int Step(ReadOnlySpan<byte> data, bool final, ref Walk w, string property, List<JsonElement> found)
    {
        // The reader resumes from the state saved by the previous call, so tokens split across
        // reads continue correctly.
        var reader = new Utf8JsonReader(data, final, w.State);
        while (true)
        {
            var stateBefore = reader.CurrentState;
            var consumedBefore = reader.BytesConsumed;
            if (!reader.Read())
            {
                break;
            }

            if (w.InArray)
            {
                // Depth 2 means a direct element of the array under the root object; nested
                // objects are covered by TrySkip.
                if (reader.TokenType == JsonTokenType.StartObject && reader.CurrentDepth == 2)
                {
                    // Top-level element object — copy its raw text before the reader moves on.
                    var start = reader.TokenStartIndex;
                    // TrySkip fails when the object is incomplete in this buffer; the reader state
                    // and offset from before its start are restored so it is parsed whole next
                    // round.
                    if (!reader.TrySkip())
                    {
                        // Object spans the buffer end; resume it from here next round.
                        w.State = stateBefore;
                        return (int)consumedBefore;
                    }

                    // The element is parsed from a copy and cloned, so it stays valid after the
                    // buffer is reused.
                    using var doc = JsonDocument.Parse(data.Slice((int)start, (int)(reader.BytesConsumed - start)).ToArray(),
                        new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip });
                    found.Add(doc.RootElement.Clone());
                }
                else if (reader.TokenType == JsonTokenType.EndArray && reader.CurrentDepth == 1)
                {
                    w.InArray = false;
                    w.Done = true;
                    break;
                }

                continue;
            }

            // Only the value straight after the matching depth-1 name is checked; if it is not an
            // array, the search continues.
            if (w.PendingProperty)
            {
                w.PendingProperty = false;
                if (reader.TokenType == JsonTokenType.StartArray)
                {
                    w.InArray = true;
                }
            }
            else if (reader.TokenType == JsonTokenType.PropertyName && reader.CurrentDepth == 1 &&
                     reader.ValueTextEquals(property))
            {
                w.PendingProperty = true;
            }
        }

        w.State = reader.CurrentState;
        return (int)reader.BytesConsumed;
    }
}
