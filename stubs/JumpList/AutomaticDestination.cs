// Stand-in of the JumpList library (JumpList.Automatic), which the registry does not serve.
// Parsing .automaticDestinations-ms files (OLE compound files holding a DestList) would outgrow
// every caller, so this plain stand-in reads none: loading one fails with NotSupportedException.
using System;
using System.Collections.Generic;

namespace JumpList.Automatic
{
    public class AutomaticDestination
    {
        public AutomaticDestination(byte[] rawBytes, string sourceFile)
        {
            throw new NotSupportedException($"This build cannot parse jump-list files ({sourceFile}).");
        }

        public List<DestListEntry> DestListEntries { get; } = new();
    }

    public class DestListEntry
    {
        public string Path { get; set; }
        public DateTimeOffset LastModified { get; set; }
    }
}
