/*
 * Immutable display snapshot of whether a card ability is blocked, with the source text resolved
 * lazily through a delegate.
 */
using System;

namespace DALROVO.CoreSystem
{
    /// <summary>
    /// 卡牌能力屏蔽状态的展示快照。
    /// Display 层只读该值。
    /// </summary>
    public readonly struct CardAbilityBlockDisplayInfo
    {
        /// <summary>
        /// Blank or whitespace text becomes a null resolver, so SourceText reads back as an empty
        /// string.
        /// </summary>
        public CardAbilityBlockDisplayInfo(bool isBlocked, string sourceText)
            : this(
                isBlocked,
                string.IsNullOrWhiteSpace(sourceText) ? null : () => sourceText)
        {
        }

        public CardAbilityBlockDisplayInfo(
            bool isBlocked,
            Func<string> sourceTextResolver)
        {
            IsBlocked = isBlocked;
            SourceTextResolver = sourceTextResolver;
        }

        public bool IsBlocked { get; }

        public Func<string> SourceTextResolver { get; }

        /// <summary>
        /// Invokes the resolver on every read. A null resolver or a null result both yield
        /// string.Empty.
        /// </summary>
        public string SourceText => SourceTextResolver?.Invoke() ?? string.Empty;
    }
}
