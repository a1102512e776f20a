/*
 * Tells the tracker which document a Revu window shows. For a Revu process with a known product
 * major version, a file name is parsed from the window title, the Markup.jsm cache for that
 * version is loaded or refreshed, and the name is looked up among its entries to build a
 * DocumentInfo. Parsed entries and the file's last write time are kept per version inside the
 * retriever, which is registered as a singleton so that cache lasts across calls. Any failure is
 * logged and yields null.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.BluebeamRevu;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using global::Oblatix.ManicTime.Shared.Helpers;
using global::Oblatix.ManicTime.Shared.Logging;
using global::ManicTime;
using global::ManicTime.Client.Tracker;
using global::ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using global::ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

public class BluebeamRevuPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        // A singleton keeps one retriever, so the two per-version caches below survive between
        // calls.
        services.AddSingleton<IDocumentRetreiver, BluebeamRevuRetriever>();
    }
}

[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.Allow)]
public class BluebeamRevuRetriever : DocumentRetreiverBase
{
    /// <summary>
    /// Last write time of each version's Markup.jsm when it was parsed; compared against the file
    /// to decide on a reload.
    /// </summary>
    private readonly Dictionary<int, DateTime> m_CachedManifestsLastWriteTimesUtc = [];
    /// <summary>
    /// Per product major version, entries keyed by file name without extension, case-sensitive.
    /// </summary>
    private readonly Dictionary<int, IReadOnlyDictionary<string, DocumentFile>> m_CachedProductManifests = [];

    protected override bool CheckForProcess(ApplicationInfo application)
    {
        var processName = application.ProcessName;
        if (processName is null)
            return false;

        return processName.IsAnyOfIgnoringCase("BluebeamRevu_x64", "BluebeamRevu");
    }

    protected override DocumentInfo? GetDocumentInfo(ApplicationInfo application)
    {
        DocumentInfo? documentInfo;
        // The major version selects the cache folder, so without it there is nothing to look up.
        if (!application.ProductMajorPart.HasValue)
            return null;

        try
        {
            var fileName = GetDocumentFileName(application.WindowTitle);
            if (fileName is null)
                return null;

            EnsureFreshManifestsCached(application.ProductMajorPart.Value);

            // A missing version or name yields null at either GetValueOrDefault; the key must
            // match the extension-less, case-sensitive name built in EnsureFreshManifestsCached.
            var manifest = m_CachedProductManifests.GetValueOrDefault(application.ProductMajorPart.Value)?.GetValueOrDefault(fileName.TrimEnd('â'));
            if (manifest is null)
            {
                ApplicationLog.WriteInfo("Manifest not found for document name, " + fileName);
                return null;
            }

            documentInfo = CreateDocumentInfoFromManifest(manifest);
        }
        catch (Exception exception)
        {
            ApplicationLog.WriteError(exception);
            documentInfo = null;
        }
        return documentInfo;
    }

    private string? GetDocumentFileName(string? title)
    {
        if (string.IsNullOrEmpty(title))
            return null;

        // The second pattern is tried only when the first yields null. Example: "Revu- Plan A" has
        // no space before its hyphen, so the first pattern fails and the second returns "Plan A".
        return GetMatchResult("([^\\-]+) [â\\-]", title) ?? GetMatchResult("- ([^\\-]+$)", title);
    }
    private static string? GetMatchResult(string pattern, string input)
    {
        Match match;
        try
        {
            match = Regex.Match(input, pattern);
        }
        catch (Exception exception)
        {
            // A regex failure is logged and treated as no match.
            ApplicationLog.WriteError(exception);
            return null;
        }
        if (!match.Success && match.Groups.Count < 2)
            return null;
        // Returns the first capture group, trimmed.
        return match.Groups.Cast<Group>()
          .Skip(1)
          .Select(x => x.ToString().Trim())
          .FirstOrDefault();
    }

    private void EnsureFreshManifestsCached(int productMajorPart)
    {
        var productMarkupFileInfo = new FileInfo(GetProductMarkupFilePath(productMajorPart));
        if (!productMarkupFileInfo.Exists)
        {
            // The empty placeholder is added once, so the missing file is logged only on the first
            // call for that version.
            if (!m_CachedProductManifests.ContainsKey(productMajorPart))
            {
                ApplicationLog.WriteError($"File, {productMarkupFileInfo.FullName}, does not exist", []);
                m_CachedProductManifests.Add(productMajorPart, ReadOnlyDictionary<string, DocumentFile>.Empty);
            }
            return;
        }

        // An empty placeholder counts as cached; since no timestamp was stored for it, the
        // comparison below sees a change and rereads once the file appears.
        var fileNotCachedYet = m_CachedProductManifests.GetValueOrDefault(productMajorPart) is null;
        if (!fileNotCachedYet)
        {
            var isManifestChanged = productMarkupFileInfo.LastWriteTimeUtc != m_CachedManifestsLastWriteTimesUtc.GetValueOrDefault(productMajorPart);
            if (!isManifestChanged)
                return;
        }

        // Entries are grouped by name without extension and the one with the latest write time
        // wins, e.g. "Plan.pdf" listed from two folders keeps the newer folder.
        m_CachedProductManifests[productMajorPart] = ReadManifests(productMarkupFileInfo)
            .Select(x => new
            {
                FileName = Path.GetFileNameWithoutExtension(x.FileName),
                ManifestInfoItem = x
            })
            .GroupBy(x => x.FileName)
            .Select(x => x.OrderByDescending(x => x.ManifestInfoItem.LastWriteTimeUtc)
              .First())
            .ToDictionary(x => x.FileName, x => x.ManifestInfoItem);
        // Stored even when ReadManifests returned nothing, so a file that failed to parse is not
        // reread until its write time changes.
        m_CachedManifestsLastWriteTimesUtc[productMajorPart] = productMarkupFileInfo.LastWriteTimeUtc;
    }

    private DocumentFile[] ReadManifests(FileInfo productMarkupFileInfo)
    {
        try
        {
            using FileStream stream = productMarkupFileInfo.OpenRead();
            using BinaryReader reader = new(stream, Encoding.UTF8);
            // The whole list is materialized before the usings dispose the reader and stream.
            return DocumentReader.ReadDocuments(reader);
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError("Failed to get documents from cache file: " + productMarkupFileInfo.FullName + ".", ex);
            // Any read or parse failure gives an empty list rather than an exception.
            return new DocumentFile[0];
        }
    }
    
    private DocumentInfo CreateDocumentInfoFromManifest(DocumentFile manifest) => new()
    {
        DocumentGroupName = manifest.FileName,
        DocumentName = Path.Combine(manifest.Folder, manifest.FileName),
        DocumentType = "Revu document",
    };

    private string GetProductMarkupFilePath(int productMajorPart)
    {
        var folderPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var productFolderName = $@"Bluebeam Software\Revu\{productMajorPart}";
        // With major version 21 this gives "<CommonApplicationData>\Bluebeam
        // Software\Revu\21\Markup.jsm".
        var path = Path.Combine(folderPath, productFolderName, "Markup.jsm");
        return path;
    }
}
