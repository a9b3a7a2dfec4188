/*
 * Record pairing a kitchen print plan with its output state and job id.
 */
namespace OblaRo.Core;

public sealed record OriginalOrderKitchenOutput(OriginalOrderKitchenPlan Plan,ReceiptOutputState State,uint JobId);
