/*
 * A code is required only for the listed occupation values when the operation has one; the master
 * allows every defined operation.
 */
namespace OblaRo.Core;

public static class PosAuthorization
{
    public static bool RequiresCode(PosOperation operation, int occupation, bool operationHasCode,
        bool masterExists = false) => occupation is 0 or 3 or 4 or 5 or 6 or 8 or 9
        && operationHasCode;

    public static bool MasterAllows(PosOperation operation, int administrator) =>
        Enum.IsDefined(operation);
}
