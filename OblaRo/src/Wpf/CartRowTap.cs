/*
 * Holds one tap on a cart row: its position, timestamp and click count.
 */
using System.Windows;

namespace OblaRo.Wpf;

internal readonly record struct CartRowTap(Point Position, int Timestamp, int ClickCount);
