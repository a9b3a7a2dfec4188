namespace OblaRo.Core;

/// <summary>
/// DETFACLI.TIPO: an account invoice row (1) or an account payment row (2).
/// </summary>
public enum AccountDocumentType
{
    Invoice = 1,
    Payment = 2
}
