using System.Windows;

namespace OblaRo.Wpf;

// The immutable actions of a touch tile: a tap and an optional press-and-hold detail.
internal sealed record TileAction(Action Tap, Action? Detail = null);
