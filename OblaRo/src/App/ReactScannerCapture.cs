using Microsoft.Maui.Controls;

namespace OblaRo.App;

/// <summary>
/// A native field-scoped scanner capture (PAR-POS-POLH.1). The target TextBox keeps ownership of
/// focus and text while IsActive (the hybrid view is shown and nothing else presents). Observe is
/// given the count of firings on the target; the request remains valid only while it reads the
/// count it saw at creation, so a grant can never be consumed after the view closed (the scoped
/// analogue of the PAR-POS-GEMV.2 barrier 10 set-non-insert guard).
/// </summary>
internal sealed record ReactScannerCapture(InputView Target, Func<bool> IsActive, Action<int> Observe);
