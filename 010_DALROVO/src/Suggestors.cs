/*
 * Pairs each kind of console parameter with an attribute and a suggestor, so Quantum Console can
 * offer autocomplete values for it. An attribute placed on a parameter exposes a tag. The matching
 * suggestor answers only when the suggestion context carries that tag. It then pulls candidate
 * strings from a data source and wraps each one as a raw suggestion. All ten pairs share this
 * shape and differ only in the tag type and the item source. Most items come from
 * QuantumConsoleSuggestionData; NPC names come from the Dialogue System master database, and room
 * names come from the current LevelConfig.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PixelCrushers.DialogueSystem;
using QFSW.QC;
using TelnoLio;
using Object = UnityEngine.Object;

namespace DALROVO
{
    /// <summary>
    /// Provides dropdown/autocomplete suggestion tags for console methods.
    /// </summary>
    public sealed class ConsoleDynamicScaleExampleAttribute : SuggestorTagAttribute
    {
        /// <summary>
        /// Each attribute instance builds its tag array once and returns that same array on every
        /// call.
        /// </summary>
        public override IQcSuggestorTag[] GetSuggestorTags() => _tags;
        private readonly IQcSuggestorTag[] _tags = { new ConsoleDynamicScaleExampleTag() };
    }

    /// <summary>
    /// Supplies candidate dynamic scale examples whenever a parameter is tagged with <see cref="ConsoleDynamicScaleExampleAttribute"/>.
    /// </summary>
    public sealed class ConsoleDynamicScaleExampleSuggestor : BasicCachedQcSuggestor<string>
    {
        /// <summary>
        /// The tag check keeps this suggestor silent for every parameter not marked with
        /// ConsoleDynamicScaleExampleAttribute.
        /// </summary>
        protected override bool CanProvideSuggestions(SuggestionContext context, SuggestorOptions options) =>
            context.HasTag<ConsoleDynamicScaleExampleTag>();

        /// <summary>
        /// Each alias string becomes its suggestion text unchanged.
        /// </summary>
        protected override IQcSuggestion ItemToSuggestion(string alias) => new RawSuggestion(alias, true);

        /// <summary>
        /// Items are requested fresh from the data class whenever the base class asks for them.
        /// </summary>
        protected override IEnumerable<string> GetItems(SuggestionContext context, SuggestorOptions options) =>
            QuantumConsoleSuggestionData.GetDynamicScaleExampleAliases();
    }

    /// <summary>
    /// Marks a parameter whose autocomplete should list the keys that the ability-remove command
    /// accepts.
    /// </summary>
    public sealed class ConsoleAbilityRemoveKeyAttribute : SuggestorTagAttribute
    {
        public override IQcSuggestorTag[] GetSuggestorTags() => _tags;
        private readonly IQcSuggestorTag[] _tags = { new ConsoleAbilityRemoveKeyTag() };
    }

    /// <summary>
    /// Offers those keys only when the parameter carries ConsoleAbilityRemoveKeyTag.
    /// </summary>
    public sealed class ConsoleAbilityRemoveKeySuggestor : BasicCachedQcSuggestor<string>
    {
        protected override bool CanProvideSuggestions(SuggestionContext context, SuggestorOptions options) =>
            context.HasTag<ConsoleAbilityRemoveKeyTag>();

        protected override IQcSuggestion ItemToSuggestion(string key) => new RawSuggestion(key, true);

        protected override IEnumerable<string> GetItems(SuggestionContext context, SuggestorOptions options) =>
            QuantumConsoleSuggestionData.GetConsoleAbilityRemoveTargets();
    }

    /// <summary>
    /// Unlike most attributes here, this one is not sealed and can be subclassed.
    /// </summary>
    public class DroneBlueprintNameAttribute : SuggestorTagAttribute
    {
        public override IQcSuggestorTag[] GetSuggestorTags() => _tags;
        private readonly IQcSuggestorTag[] _tags = { new DroneBlueprintNameTag() };
    }

    /// <summary>
    /// Suggests drone blueprint ids for parameters tagged with DroneBlueprintNameTag; it is also
    /// unsealed.
    /// </summary>
    public class DroneBlueprintNameSuggestor : BasicCachedQcSuggestor<string>
    {
        protected override bool CanProvideSuggestions(SuggestionContext context, SuggestorOptions options) =>
            context.HasTag<DroneBlueprintNameTag>();

        protected override IQcSuggestion ItemToSuggestion(string blueprintName) => new RawSuggestion(blueprintName, true);

        /// <summary>
        /// The items are blueprint ids, even though the suggestion parameter is named
        /// blueprintName.
        /// </summary>
        protected override IEnumerable<string> GetItems(SuggestionContext context, SuggestorOptions options) =>
            QuantumConsoleSuggestionData.GetDroneBlueprintIds();
    }

    /// <summary>
    /// Marks a parameter that takes an NPC name.
    /// </summary>
    public sealed class NpcNameAttribute : SuggestorTagAttribute
    {
        public override IQcSuggestorTag[] GetSuggestorTags() => _tags;
        private readonly IQcSuggestorTag[] _tags = { new NpcNameTag() };
    }

    /// <summary>
    /// Lists the actor names from the dialogue database as NPC name suggestions.
    /// </summary>
    public class NpcNameSuggestor : BasicCachedQcSuggestor<string>
    {
        protected override bool CanProvideSuggestions(SuggestionContext context, SuggestorOptions options) =>
            context.HasTag<NpcNameTag>();

        protected override IQcSuggestion ItemToSuggestion(string name) => new RawSuggestion(name, true);

        /// <summary>
        /// Reads every actor in the master database and copies the names into a new list on each
        /// call, so actors added at runtime appear on the next request.
        /// </summary>
        protected override IEnumerable<string> GetItems(SuggestionContext context, SuggestorOptions options) =>
            DialogueManager.databaseManager.masterDatabase.actors.Select(actor => actor.Name).ToList();
    }

    /// <summary>
    /// Marks a parameter that takes a room name.
    /// </summary>
    public sealed class RoomNameAttribute : SuggestorTagAttribute
    {
        public override IQcSuggestorTag[] GetSuggestorTags() => _tags;
        private readonly IQcSuggestorTag[] _tags = { new RoomNameTag() };
    }

    /// <summary>
    /// Suggests the room names known to the loaded level configuration.
    /// </summary>
    public class RoomNameSuggestor : BasicCachedQcSuggestor<string>
    {
        protected override bool CanProvideSuggestions(SuggestionContext context, SuggestorOptions options) =>
            context.HasTag<RoomNameTag>();

        protected override IQcSuggestion ItemToSuggestion(string roomName) => new RawSuggestion(roomName, true);

        /// <summary>
        /// The rooms come from whichever LevelConfig is current when suggestions are built, so
        /// changing levels changes the list.
        /// </summary>
        protected override IEnumerable<string> GetItems(SuggestionContext context, SuggestorOptions options) =>
            ConfigLoadSingleton<LevelConfig>.Current.AllRooms;
    }

    /// <summary>
    /// Marks a parameter that takes an entity id.
    /// </summary>
    public sealed class EntityNameAttribute : SuggestorTagAttribute
    {
        public override IQcSuggestorTag[] GetSuggestorTags() => _tags;
        private readonly IQcSuggestorTag[] _tags = { new EntityNameTag() };
    }

    /// <summary>
    /// Suggests entity ids for parameters tagged with EntityNameTag.
    /// </summary>
    public sealed class EntityNameSuggestor : BasicCachedQcSuggestor<string>
    {
        protected override bool CanProvideSuggestions(SuggestionContext context, SuggestorOptions options) =>
            context.HasTag<EntityNameTag>();

        protected override IQcSuggestion ItemToSuggestion(string entityName) => new RawSuggestion(entityName, true);

        protected override IEnumerable<string> GetItems(SuggestionContext context, SuggestorOptions options) =>
            QuantumConsoleSuggestionData.GetEntityIds();
    }

    /// <summary>
    /// Marks a parameter that takes a quest id.
    /// </summary>
    public sealed class QuestIdAttribute : SuggestorTagAttribute
    {
        public override IQcSuggestorTag[] GetSuggestorTags() => _tags;
        private readonly IQcSuggestorTag[] _tags = { new QuestIdTag() };
    }

    /// <summary>
    /// Suggests quest ids for parameters tagged with QuestIdTag.
    /// </summary>
    public sealed class QuestIdSuggestor : BasicCachedQcSuggestor<string>
    {
        protected override bool CanProvideSuggestions(SuggestionContext context, SuggestorOptions options) =>
            context.HasTag<QuestIdTag>();

        protected override IQcSuggestion ItemToSuggestion(string questId) => new RawSuggestion(questId, true);

        protected override IEnumerable<string> GetItems(SuggestionContext context, SuggestorOptions options) =>
            QuantumConsoleSuggestionData.GetQuestIds();
    }

    /// <summary>
    /// Marks a parameter that takes an achievement id.
    /// </summary>
    public sealed class AchievementIdAttribute : SuggestorTagAttribute
    {
        public override IQcSuggestorTag[] GetSuggestorTags() => _tags;
        private readonly IQcSuggestorTag[] _tags = { new AchievementIdTag() };
    }

    /// <summary>
    /// Suggests achievement ids for parameters tagged with AchievementIdTag.
    /// </summary>
    public sealed class AchievementIdSuggestor : BasicCachedQcSuggestor<string>
    {
        protected override bool CanProvideSuggestions(SuggestionContext context, SuggestorOptions options) =>
            context.HasTag<AchievementIdTag>();

        protected override IQcSuggestion ItemToSuggestion(string achievementId) => new RawSuggestion(achievementId, true);

        protected override IEnumerable<string> GetItems(SuggestionContext context, SuggestorOptions options) =>
            QuantumConsoleSuggestionData.GetAchievementIds();
    }

    /// <summary>
    /// Marks a parameter that takes a quest event name.
    /// </summary>
    public sealed class QuestEventNameAttribute : SuggestorTagAttribute
    {
        public override IQcSuggestorTag[] GetSuggestorTags() => _tags;
        private readonly IQcSuggestorTag[] _tags = { new QuestEventNameTag() };
    }

    /// <summary>
    /// Suggests quest event names for parameters tagged with QuestEventNameTag.
    /// </summary>
    public sealed class QuestEventNameSuggestor : BasicCachedQcSuggestor<string>
    {
        protected override bool CanProvideSuggestions(SuggestionContext context, SuggestorOptions options) =>
            context.HasTag<QuestEventNameTag>();

        protected override IQcSuggestion ItemToSuggestion(string eventName) => new RawSuggestion(eventName, true);

        protected override IEnumerable<string> GetItems(SuggestionContext context, SuggestorOptions options) =>
            QuantumConsoleSuggestionData.GetQuestEventNames();
    }

    /// <summary>
    /// Marks a parameter that takes an acceptance smoke id.
    /// </summary>
    public sealed class AcceptanceSmokeIdAttribute : SuggestorTagAttribute
    {
        public override IQcSuggestorTag[] GetSuggestorTags() => _tags;
        private readonly IQcSuggestorTag[] _tags = { new AcceptanceSmokeIdTag() };
    }

    /// <summary>
    /// Suggests acceptance smoke ids for parameters tagged with AcceptanceSmokeIdTag.
    /// </summary>
    public sealed class AcceptanceSmokeIdSuggestor : BasicCachedQcSuggestor<string>
    {
        protected override bool CanProvideSuggestions(SuggestionContext context, SuggestorOptions options) =>
            context.HasTag<AcceptanceSmokeIdTag>();

        protected override IQcSuggestion ItemToSuggestion(string smokeId) => new RawSuggestion(smokeId, true);

        /// <summary>
        /// The ids come from QuantumConsoleSuggestionData, the same source most of the other
        /// suggestors here use.
        /// </summary>
        protected override IEnumerable<string> GetItems(SuggestionContext context, SuggestorOptions options) =>
            QuantumConsoleSuggestionData.GetAcceptanceSmokeIds();
    }
}
