// Stand-in for Quantum Console (QFSW.QC): suggestors, the parameter tags that select them, and the
// suggestions they return.
using System;
using System.Collections.Generic;
using System.Linq;

namespace QFSW.QC
{
    /// <summary>A marker carried by a parameter that tells suggestors what kind of value it takes.</summary>
    public interface IQcSuggestorTag { }

    /// <summary>Put on a parameter to give it suggestor tags.</summary>
    [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = true)]
    public abstract class SuggestorTagAttribute : Attribute
    {
        public abstract IQcSuggestorTag[] GetSuggestorTags();
    }

    public interface IQcSuggestion
    {
        string FullSignature { get; }
        bool MatchesPrompt(string prompt);
        string GetCompletion(string prompt);
    }

    /// <summary>A plain value; a single literal is quoted on completion when it holds whitespace.</summary>
    public class RawSuggestion : IQcSuggestion
    {
        private readonly string _value;
        private readonly bool _singleLiteral;

        public RawSuggestion(string value, bool singleLiteral = false)
        {
            _value = value ?? "";
            _singleLiteral = singleLiteral;
        }

        public string FullSignature => _value;
        public bool MatchesPrompt(string prompt) => string.IsNullOrEmpty(prompt) || _value.StartsWith(prompt, StringComparison.OrdinalIgnoreCase);
        public string GetCompletion(string prompt) => _singleLiteral && _value.Any(char.IsWhiteSpace) ? $"\"{_value}\"" : _value;
        public override string ToString() => _value;
    }

    /// <summary>What is being completed: the text typed so far, the parameter's type and its tags.</summary>
    public class SuggestionContext
    {
        public string Prompt;
        public Type TargetType;
        public IQcSuggestorTag[] Tags = Array.Empty<IQcSuggestorTag>();

        public bool HasTag<T>() where T : IQcSuggestorTag => Tags.OfType<T>().Any();
        public T GetTag<T>() where T : IQcSuggestorTag => Tags.OfType<T>().FirstOrDefault();
    }

    public struct SuggestorOptions { }

    public interface IQcSuggestor
    {
        IEnumerable<IQcSuggestion> GetSuggestions(SuggestionContext context, SuggestorOptions options);
    }

    /// <summary>A suggestor whose items are fetched once and kept; suggestions are filtered by the prompt.</summary>
    public abstract class BasicCachedQcSuggestor<TItem> : IQcSuggestor
    {
        private List<IQcSuggestion> _cache;

        protected abstract bool CanProvideSuggestions(SuggestionContext context, SuggestorOptions options);
        protected abstract IQcSuggestion ItemToSuggestion(TItem item);
        protected abstract IEnumerable<TItem> GetItems(SuggestionContext context, SuggestorOptions options);

        public IEnumerable<IQcSuggestion> GetSuggestions(SuggestionContext context, SuggestorOptions options)
        {
            if (!CanProvideSuggestions(context, options))
                return Enumerable.Empty<IQcSuggestion>();
            _cache ??= (GetItems(context, options) ?? Enumerable.Empty<TItem>()).Select(ItemToSuggestion).ToList();
            return _cache.Where(s => s.MatchesPrompt(context.Prompt));
        }
    }
}

namespace QFSW.QC.Suggestors.Tags
{
    /// <summary>Suggests the given fixed values for a parameter; with none, the values of its type (bools, enums).</summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class SuggestionsAttribute : SuggestorTagAttribute
    {
        private readonly IQcSuggestorTag[] _tags;
        public SuggestionsAttribute(params object[] suggestions) => _tags = new IQcSuggestorTag[] { new SuggestionsTag(suggestions) };
        public override IQcSuggestorTag[] GetSuggestorTags() => _tags;
    }

    public sealed class SuggestionsTag : IQcSuggestorTag
    {
        public readonly object[] Suggestions;
        public SuggestionsTag(object[] suggestions) => Suggestions = suggestions ?? Array.Empty<object>();
    }

    /// <summary>Serves the values of [Suggestions]; without any, a bool or enum parameter gets its type's values.</summary>
    public sealed class SuggestionsSuggestor : IQcSuggestor
    {
        public IEnumerable<IQcSuggestion> GetSuggestions(SuggestionContext context, SuggestorOptions options)
        {
            IEnumerable<object> values = context.GetTag<SuggestionsTag>()?.Suggestions ?? Array.Empty<object>();
            Type type = context.TargetType == null ? null : Nullable.GetUnderlyingType(context.TargetType) ?? context.TargetType;
            if (!values.Any() && type == typeof(bool)) values = new object[] { true, false };
            else if (!values.Any() && type != null && type.IsEnum) values = Enum.GetNames(type);
            return values.Select(v => (IQcSuggestion)new RawSuggestion(v is bool b ? (b ? "true" : "false") : v?.ToString(), true))
                .Where(s => s.MatchesPrompt(context.Prompt));
        }
    }
}
