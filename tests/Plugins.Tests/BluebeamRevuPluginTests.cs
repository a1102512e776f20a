/*
 * Checks that the Revu document retriever matches a window title to an entry in that version's
 * Markup.jsm under common application data. Each test writes its own markup file under an unused
 * version number (9101, 9102, 9103), so tests sharing the host fixture never read each other's
 * files. Document asks the fixture's single retriever of this type about a made-up application.
 * Dispose removes every folder the tests wrote.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.BluebeamRevu;
using Xunit;

namespace Plugins.Tests;

[Collection("host")]
public sealed class BluebeamRevuPluginTests(PluginHostFixture fixture) : IDisposable
{
    /// <summary>
    /// Every folder WriteMarkup created, so that Dispose can delete it recursively; the set holds a
    /// folder once even when a test writes the same version twice.
    /// </summary>
    private readonly HashSet<string> _folders = new();

    private static string MarkupFolder(int version) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), $@"Bluebeam Software\Revu\{version}");

    /// <summary>
    /// Writes Markup.jsm in the layout DocumentReader reads: an entry's file name, then its folder.
    /// </summary>
    private void WriteMarkup(int version, DateTime fileTimeUtc, params (string Folder, string FileName, DateTime Saved)[] entries)
    {
        var folder = MarkupFolder(version);
        _folders.Add(folder);
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "Markup.jsm");
        // BinaryWriter with UTF-8 writes each string with a length prefix, which is how the
        // strings in the file are laid out.
        using (var writer = new BinaryWriter(File.Create(path), Encoding.UTF8))
        {
            writer.Write(1u);
            writer.Write(0L);
            // The entry count comes before the entries; each entry below has the same fixed fields
            // around its names and save time.
            writer.Write((uint)entries.Length);
            foreach (var (entryFolder, fileName, saved) in entries)
            {
                writer.Write(0L);
                writer.Write(false);
                writer.Write(fileName);
                writer.Write(entryFolder);
                // The save time is stored as ticks, and the second test shows it decides which
                // entry wins when several share a title.
                writer.Write(saved.Ticks);
                writer.Write(0);
                writer.Write("owner");
                writer.Write(" owner@example.com ");
            }
        }
        // The write time is set explicitly so that two writes in one test differ even when they
        // land in the same instant; the third test depends on this for the rewrite to be read
        // again.
        File.SetLastWriteTimeUtc(path, fileTimeUtc);
    }

    private DocumentInfo Document(string processName, int? version, string title) =>
        fixture.Retriever<BluebeamRevuRetriever>().GetDocument(new ApplicationInfo { ProcessName = processName, ProcessId = 1, ProductMajorPart = version, WindowTitle = title });

    public void Dispose()
    {
        foreach (var folder in _folders)
            Directory.Delete(folder, true);
    }

    [Fact]
    public void TitleIsLookedUpInTheVersionsMarkupFile()
    {
        // The title "Plan - Revu" matches the entry Plan.pdf: the group is the file name and the
        // name joins the entry's folder and file name.
        WriteMarkup(9101, DateTime.UtcNow, ("/projects/site", "Plan.pdf", new DateTime(2026, 1, 2)));

        var document = Document("BluebeamRevu", 9101, "Plan - Revu");

        Assert.Equal("Plan.pdf", document.DocumentGroupName);
        Assert.Equal(Path.Combine("/projects/site", "Plan.pdf"), document.DocumentName);
        Assert.Equal("Revu document", document.DocumentType);
    }

    [Fact]
    public void NewestEntryWinsAndOtherProgramsOrTitlesGiveNothing()
    {
        // The entries are out of order, and the one saved most recently wins even though it is
        // neither last nor a .pdf.
        WriteMarkup(9102, DateTime.UtcNow,
            ("/old", "Plan.pdf", new DateTime(2025, 1, 1)),
            ("/newest", "Plan.dwg", new DateTime(2026, 6, 1)),
            ("/newer", "Plan.pdf", new DateTime(2026, 1, 1)));

        // The lowercase "bluebeamrevu_x64" process name is also accepted.
        Assert.Equal(Path.Combine("/newest", "Plan.dwg"), Document("bluebeamrevu_x64", 9102, "Plan - Revu").DocumentName);
        // A title with no entry, a missing product version and another program all give null.
        Assert.Null(Document("BluebeamRevu", 9102, "Elevation - Revu"));
        Assert.Null(Document("BluebeamRevu", null, "Plan - Revu"));
        Assert.Null(Document("acrobat", 9102, "Plan - Revu"));
    }

    [Fact]
    public void MissingFileGivesNothingUntilItAppearsAndAChangedFileIsReadAgain()
    {
        // No file exists yet for 9103, so the lookup gives null, and writing the file later still
        // gets picked up.
        Assert.Null(Document("BluebeamRevu", 9103, "Plan - Revu"));

        WriteMarkup(9103, new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc), ("/first", "Plan.pdf", new DateTime(2026, 1, 1)));
        Assert.Equal(Path.Combine("/first", "Plan.pdf"), Document("BluebeamRevu", 9103, "Plan - Revu").DocumentName);

        // Same title but a later file time and a new folder; the lookup must return the new
        // folder, so a changed file is read again.
        WriteMarkup(9103, new DateTime(2026, 2, 1, 0, 0, 0, DateTimeKind.Utc), ("/second", "Plan.pdf", new DateTime(2026, 1, 1)));
        Assert.Equal(Path.Combine("/second", "Plan.pdf"), Document("BluebeamRevu", 9103, "Plan - Revu").DocumentName);
    }
}
