/*
 * Immutable login presentation command whose Id and Code default to zero.
 */
namespace OblaRo.App;

internal readonly record struct LoginPresentationCommand(string Type, long Id = 0, int Code = 0);
