/*
 * Holds a restaurant tax entry's index, name and decimal rate.
 */
using System.Windows;
using System.Windows.Controls;
using OblaRo.Sync;

namespace OblaRo.Wpf;

internal sealed record RestaurantSetupTax(int Index, string Name, decimal Rate);
