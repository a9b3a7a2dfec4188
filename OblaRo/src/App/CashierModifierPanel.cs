/*
 * A Grid that holds one optional projection delegate, settable by other code in the assembly and
 * null until assigned.
 */
namespace OblaRo.App;

using Microsoft.Maui.Controls;

sealed class CashierModifierPanel : Grid
{
    internal Func<Func<View, object>, Func<ImageSource, string>, Func<View, object>, object>? Projection { get; set; }
}
