/*
 * A cursor presentation contract: read-only feature and particle flags, the style list, the active
 * style id and name, and setting titles, plus setters for cursor type and for session preview,
 * style and particles, and a preview status string.
 */
using System.Collections.Generic;

namespace DALROVO
{
    public interface IPOBCursorPresentationService
    {
        bool IsFeatureEnabled { get; }
        bool AreParticlesEnabled { get; }
        IReadOnlyList<POBCursorStyleOption> AvailableStyles { get; }
        string ActiveStyleId { get; }
        string ActiveStyleDisplayName { get; }
        string StyleSettingTitle { get; }
        string ParticlesSettingTitle { get; }

        void ApplyEffectiveCursor();
        /// <summary>
        /// The parameter is DALROVO.EnumList.CursorType, not CursorStylePreference.
        /// </summary>
        void SetActiveCursorType(DALROVO.EnumList.CursorType cursorType);
        void SetSessionPreviewEnabled(bool enabled);
        void SetSessionStyle(string styleId);
        void SetSessionParticlesEnabled(bool enabled);
        string GetSessionPreviewStatus();
    }
}
