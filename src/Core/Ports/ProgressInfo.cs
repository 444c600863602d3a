/*
 * Positional record with value equality that bundles progress figures; EstimatedTimeRemaining may
 * be null.
 */
using System;

namespace PelvaVex.Core.Ports;

public record ProgressInfo(
    int Percentage,
    long BytesDownloaded,
    long TotalBytes,
    double SpeedBytesPerSecond,
    TimeSpan? EstimatedTimeRemaining,
    string CurrentOperation
);
