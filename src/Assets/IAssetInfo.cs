/*
 * Declares the read-only view of one asset: a Guid identity, naming and classification strings,
 * and process statistics and status, all exposed as text.
 */
using System;

namespace TalroTix.Assets;

public interface IAssetInfo
{
    Guid Id { get; }
    string Name { get; }
    string Family { get; }
    string Type { get; }
    string Status { get; }
    string StartTime { get; }
    string PagedMemorySize { get; }
    string TotalProcessorTime { get; }
    string Threads { get; }
    string Responding { get; }
    string MachineName { get; }
    string UserProcessorTime { get; }
    string ExitTime { get; }
    string BImage { get; }
    string CImage { get; }
}
