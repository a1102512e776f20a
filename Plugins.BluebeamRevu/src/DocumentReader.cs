/*
 * Parses the document list of the cache file from a BinaryReader in strict sequence: a header, an
 * item count, then for each item a prefix followed by a manifest record that becomes a
 * DocumentFile.
 */
using System;
using System.IO;
using System.Linq;

namespace Plugins.BluebeamRevu;

/// <summary>
/// Reads the document entries of the markup cache file.
/// </summary>
internal static class DocumentReader
{
    public static DocumentFile[] ReadDocuments(BinaryReader reader)
    {
        // These header values are read only to move the stream past them and are discarded.
        reader.ReadUInt32();
        reader.ReadInt64();
        var itemsCount = reader.ReadUInt32();
        // ToArray runs the lazy Select at once, so items are read in order while the caller's
        // reader is still open; a count of zero gives an empty array.
        return Enumerable.Range(1, (int)itemsCount)
            .Select(x =>
            {
                // Per-item prefix fields, skipped so the stream sits on the manifest record.
                reader.ReadInt64();
                reader.ReadBoolean();
                return ReadManifest(reader);
            })
            .ToArray();
    }

    private static DocumentFile ReadManifest(BinaryReader reader)
    {
        // Each ReadString reads a length-prefixed string in the reader's encoding, so the field
        // order here must match the file exactly.
        var name = reader.ReadString();
        var directory = reader.ReadString();
        var lastSaveTime = new DateTime(reader.ReadInt64());
        var state = reader.ReadInt32();
        var owner = reader.ReadString();
        var ownerAddress = reader.ReadString().Trim();
        return new DocumentFile(directory, name, lastSaveTime, state, owner, ownerAddress);
    }
}
