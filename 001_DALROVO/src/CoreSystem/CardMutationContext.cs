namespace DALROVO.CoreSystem
{
    /// <summary>
    /// A card added to or removed from an inventory, and why. A bare card converts to a play-time
    /// change.
    /// </summary>
    public readonly struct CardMutationContext
    {
        public CardMutationContext(CardDataSO cardData, CardMutationReason reason = CardMutationReason.Runtime)
        {
            CardData = cardData;
            Reason = reason;
        }

        public CardDataSO CardData { get; }
        public CardMutationReason Reason { get; }

        /// <summary>
        /// Set while saved state is rebuilt, so the change is not tracked or counted again.
        /// </summary>
        public bool IsRestore => Reason == CardMutationReason.Restore;

        public static implicit operator CardMutationContext(CardDataSO cardData) => new(cardData);
    }
}
