/*
 * Holds the window's shared state: the sale workspace, the grids and headers that commands enable
 * or disable, a window-lifetime token, modal and closing flags, the scan buffer, menu paging
 * indices and pending quantity. A one-slot semaphore and a pending counter serialize sale
 * commands. The startup fields track the current splash run and its health result.
 */
using OblaRo.Core;
using OblaRo.Remote;
using OblaRo.Sync;
using System.Windows;
using System.Windows.Controls;

namespace OblaRo.Wpf;

internal sealed partial class MainWindow:Window
{
    private readonly PracticeSaleWorkspace _cart=new();
    private readonly PosGrid _left,_main;
    private readonly DataGrid _cartGrid;
    private readonly PosGrid _normalHeader,_productHeader;
    private readonly CancellationTokenSource _lifetime=new();
    private bool _modal,_closing;
    private readonly ProductViewport _productViewport;
    private SplashPanel? _splash;
    private string? _msiPath;
    private OriginalPosSession? _original;
    private string _scanDigits="";
    private readonly PosMenuNotes _menuNotes=new();
    private int _menuParent,_mainHeadPage,_categoryPage;
    private decimal _pendingQuantity;
    private bool _refundNext;
    /// <summary>
    /// One slot, so only one sale command holds it at a time; _pendingCommands counts callers from
    /// before they wait until after they release.
    /// </summary>
    private readonly SemaphoreSlim _commands=new(1,1);
    private int _pendingCommands;
    // Startup work cannot continue once the login window is gone. Every exit
    // path cancels both this generation and database/device-check sessions.
    private CancellationTokenSource? _startupCancellation;
    private Task<MsiInstallation>? _entryMetadataRead;
    private int _startupGeneration;
    /// <summary>
    /// Null while unknown, false after a failed database probe, true after a passing one.
    /// </summary>
    private bool? _databaseHealthy;
}
