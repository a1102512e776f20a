/*
 * Holds one document entry read from the markup cache; every value is set once in the constructor
 * and only exposed read-only.
 */
using System;

namespace Plugins.BluebeamRevu;

internal class DocumentFile
{
    public DocumentFile(string folder, string fileName, DateTime lastWriteTimeUtc, int revision, string category, string description)
    {
        Folder = folder;
        FileName = fileName;
        LastWriteTimeUtc = lastWriteTimeUtc;
        Revision = revision;
        Category = category;
        Description = description;
    }

    public string Folder { get; }
    public string FileName { get; }
    /// <summary>
    /// Built from raw ticks in ReadManifest, so its Kind is Unspecified despite the name; it is
    /// only used to pick the newest of same-named entries.
    /// </summary>
    public DateTime LastWriteTimeUtc { get; }
    public int Revision { get; }
    public string Category { get; }
    public string Description { get; }
}
