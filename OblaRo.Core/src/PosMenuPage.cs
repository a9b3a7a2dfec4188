using System.Collections.Generic;

namespace OblaRo.Core;

/// <summary>
/// Page de la liste des menus : les menus renvoyés et l'indicateur de suite.
/// </summary>
public sealed record PosMenuPage(IReadOnlyList<PosMenu> Items, bool HasMore);
