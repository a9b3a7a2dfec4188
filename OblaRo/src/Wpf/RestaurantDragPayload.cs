/*
 * Two immutable records pair a dragged item's source sale, revision, optional line and guest with
 * an all-optional drop target.
 */
using System;

namespace OblaRo.Wpf;

internal sealed record RestaurantDragPayload(Guid SourceSaleId, long SourceRevision, Guid? LineId, int SourceGuest, object? Context = null);
internal sealed record RestaurantDropTarget(string? TableId = null, int? Guest = null, string? TargetKey = null, object? Context = null);
