/*
 * Immutable description of one achievement. The constructor sets its id, whether it is a single
 * event or a counter, its event id and target count, its category, its sort order and whether it
 * is enabled by default; IsCounter is derived from Kind.
 */
using TelnoLio.Achievement;

namespace DALROVO
{
    public enum POBAchievementConditionKind
    {
        Event,
        Counter
    }

    public sealed class POBAchievementDefinition
    {
        public POBAchievementDefinition(
            string id,
            POBAchievementConditionKind kind,
            string eventId,
            int targetCount,
            AchievementCategory category,
            int sortOrder,
            bool enabledByDefault)
        {
            Id = id;
            Kind = kind;
            EventId = eventId;
            TargetCount = targetCount;
            Category = category;
            SortOrder = sortOrder;
            EnabledByDefault = enabledByDefault;
        }

        public string Id { get; }

        public POBAchievementConditionKind Kind { get; }

        /// <summary>
        /// For Event-kind definitions built by the catalog, this is the shared route id and
        /// TargetCount is 1.
        /// </summary>
        public string EventId { get; }

        public int TargetCount { get; }

        public AchievementCategory Category { get; }

        public int SortOrder { get; }

        public bool EnabledByDefault { get; }

        public bool IsCounter => Kind == POBAchievementConditionKind.Counter;
    }
}
