/*
 * Defines the kitchen action kinds and the stages a ticket moves through.
 */
namespace OblaRo.Kitchen;

public enum KitchenActionKind { Start, SetItemPrepared, Ready, Deliver, Recall }
public enum KitchenStage { New, Preparing, Ready, Delivered }
