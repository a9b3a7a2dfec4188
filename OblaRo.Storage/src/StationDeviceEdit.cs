/*
 * An immutable record pairing an operation id and device patch with a state and an applied flag.
 */
using System;
using OblaRo.Core;

namespace OblaRo.Storage;

public sealed record StationDeviceEdit(
    Guid OperationId,
    StationDevicePatch Patch,
    string State,
    bool Applied);
