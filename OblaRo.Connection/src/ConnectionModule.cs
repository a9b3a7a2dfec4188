using System.Runtime.CompilerServices;
using System.Text;

namespace OblaRo.Connection;

internal static class ConnectionModule
{
    /// <summary>
    /// The Firebird client builds its character-set table once, on its first connection, and only
    /// lists WIN1252 when the code-page encodings are registered by then; registering when this
    /// library loads keeps WIN1252 usable whichever connection opens first.
    /// </summary>
    [ModuleInitializer]
    internal static void RegisterCodePages() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
}
