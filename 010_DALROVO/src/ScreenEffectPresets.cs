/*
 * Maps console preset names to a group, a variant number and an optional angle for the
 * screen-effect command, and feeds the preset names into Quantum Console autocomplete. TryResolve
 * searches the current presets first and then the compatibility aliases, both case-insensitively.
 * GetNames yields only the current presets plus "list" and "stop", so aliases still resolve but
 * are never suggested. The attribute tags a parameter, and the suggestor answers only for
 * parameters that carry that tag.
 */
using System.Collections.Generic;
using QFSW.QC;
using UnityEngine;

namespace DALROVO {
    public static class ScreenEffectPresets {
        /// <summary>
        /// A null angle means the preset leaves the caller's typed angle argument unchanged.
        /// </summary>
        static readonly (string name,string group,int variant,float? angle)[] Presets=
        {
            ("room-ink","room",1,null),
            ("room-shutters","room",2,null),
            ("room-prism","room",3,null),
            ("ult-focus","ult",1,null),
            ("ult-pulse","ult",2,null),
            ("ult-rift","impact",4,null),
            ("cut-blade","impact",1,null),
            ("cut-multi","impact",2,null),
            ("glass","impact",3,null)
        };
        /// <summary>
        /// Aliases that still resolve; for example "cut-vertical" yields group "cut", variant 1,
        /// angle 90.
        /// </summary>
        static readonly (string name,string group,int variant,float? angle)[] CompatibilityPresets=
        {
            ("cut-horizontal","cut",1,0f),
            ("cut-vertical","cut",1,90f),
            ("cut-diagonal","cut",1,35f),
            ("shatter-legacy","legacy",1,null),
            ("cut-blade-v2","impact",1,null),
            ("cut-multi-v2","impact",2,null),
            ("glass-v2","impact",3,null),
            ("ult-rift-multi","impact",4,null)
        };
        public static IEnumerable<string> GetNames() {
            foreach(var p in Presets) yield return p.name;
            yield return "list";
            yield return "stop";
        }
        public static bool TryResolve(string name,out string group,out int variant,out float? angle) {
            // The first match wins, so a name present in both arrays resolves from Presets.
            foreach(var p in Presets) if(string.Equals(name,p.name,System.StringComparison.OrdinalIgnoreCase)) {
                group=p.group;variant=p.variant;angle=p.angle;return true;
            }
            foreach(var p in CompatibilityPresets) if(string.Equals(name,p.name,System.StringComparison.OrdinalIgnoreCase)) {
                group=p.group;variant=p.variant;angle=p.angle;return true;
            }
            // On a miss every out value is reset, and the caller keeps its own arguments.
            group=null;variant=0;angle=null;return false;
        }
    }
    public sealed class ScreenEffectNameAttribute:SuggestorTagAttribute {
        readonly IQcSuggestorTag[] tags={new ScreenEffectNameTag()};
        public override IQcSuggestorTag[] GetSuggestorTags()=>tags;
    }
    /// <summary>
    /// Only parameters tagged with ScreenEffectNameTag get these suggestions.
    /// </summary>
    public sealed class ScreenEffectNameSuggestor:BasicCachedQcSuggestor<string> {
        protected override bool CanProvideSuggestions(SuggestionContext context,SuggestorOptions options)=>
            context.HasTag<ScreenEffectNameTag>();
        protected override IEnumerable<string> GetItems(SuggestionContext context,SuggestorOptions options)=>
            ScreenEffectPresets.GetNames();
        protected override IQcSuggestion ItemToSuggestion(string value)=>new RawSuggestion(value,true);
    }
}
