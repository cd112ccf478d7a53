/*
 * Debug data delivery. Each DebugDataFlag is one bit, so flags combine with bitwise OR and Flags
 * holds the enabled set. DeliverDebugPackage takes a flag, a package name and a byte payload. The
 * counters report queue length, processed, delivered and failed packages, and bytes delivered.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Mindscape.Elrolix.Agent.Common;
using Mindscape.Elrolix.Agent.Common.Agent;
using Mindscape.Elrolix.Agent.Common.Configuration;
using Mindscape.Elrolix.Agent.Common.Providers;

namespace Mindscape.Elrolix.Agent.Services.DebugDataTransmission;

[Flags]
public enum DebugDataFlag : long {
    None                   = 0,
    InvalidData            = 0b_0000_0000_0000_0001,
    FilteredData           = 0b_0000_0000_0000_0010,
    UndeliveredData        = 0b_0000_0000_0000_0100,
    NetCore_FailedWrites   = 0b_0000_0000_0000_1000,
    NetCore_FailedParsing  = 0b_0000_0000_0001_0000,
    NetCore_UnsolvedData   = 0b_0000_0000_0010_0000,
    NetCore_SolvedData     = 0b_0000_0000_0100_0000,
    /// <summary>
    /// The values are single bits from 1 to 128, so InvalidData | UndeliveredData is 5.
    /// </summary>
    NetCore_WrittenData    = 0b_0000_0000_1000_0000,
}

public interface IDebugDataTransmitter
{
    bool DeliverDebugPackage(DebugDataFlag flag, string packageName, byte[] payload);

    int QueueLength { get; }
    int Processed { get; }
    int Delivered { get; }
    int Failed { get; }
    long BytesDelivered { get; }

	DebugDataFlag Flags { get; }
    void EnableDebugFlag(DebugDataFlag flag);
    void DisableDebugFlag(DebugDataFlag flag);
}
