/*
 * Bundles a register journal with the station, cashier, day and identity for one report.
 */
using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.Sync;
using System.Windows;
using System;

namespace OblaRo.Wpf;

internal sealed record PracticeReportDay(
    RegisterJournal Journal, int Station, int Cashier, DateOnly Day, string Identity);
