using System.Collections.Generic;

namespace DALROVO.AbilitySystem
{
    /// <summary>
    /// Scale factors keyed by token: setting a token again replaces its factor, distinct tokens
    /// multiply, and an empty stack has the neutral scale 1.
    /// </summary>
    public sealed class DynamicScaleTokenStack
    {
        private readonly Dictionary<DynamicScaleToken, float> scales = new();

        public int Count => scales.Count;

        public float EffectiveScale { get; private set; } = 1f;

        public void Set(DynamicScaleToken token, float scale)
        {
            scales[token] = scale;
            Recompute();
        }

        /// <summary>
        /// Returns whether the token was present.
        /// </summary>
        public bool Clear(DynamicScaleToken token)
        {
            if (!scales.Remove(token))
            {
                return false;
            }

            Recompute();
            return true;
        }

        public void ClearAll()
        {
            scales.Clear();
            EffectiveScale = 1f;
        }

        private void Recompute()
        {
            float product = 1f;
            foreach (var scale in scales.Values)
            {
                product *= scale;
            }

            EffectiveScale = product;
        }
    }
}
