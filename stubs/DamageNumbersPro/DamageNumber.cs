// Stand-in for Damage Numbers Pro (DamageNumbersPro): a spawned number keeps its number or text,
// colour and scale, lives for its lifetime on the scaled clock and then goes back to its prefab's
// pool (or is destroyed); the glyphs are not drawn.
using System.Collections.Generic;
using UnityEngine;

namespace DamageNumbersPro
{
    public class DamageNumber : MonoBehaviour
    {
        public static HashSet<DamageNumber> activeInstances = new HashSet<DamageNumber>();
        private static readonly Dictionary<DamageNumber, Stack<DamageNumber>> pools = new Dictionary<DamageNumber, Stack<DamageNumber>>();

        public float number;
        public bool enableNumber = true;
        public bool enableLeftText;
        public string leftText = string.Empty;
        public bool enableRightText;
        public string rightText = string.Empty;
        public float lifetime = 2f;
        public bool enablePooling;
        public int poolSize = 50;

        private DamageNumber prefab;
        private float age;

        public Color color { get; private set; } = Color.white;

        public DamageNumber Spawn(Vector3 newPosition, float newNumber)
        {
            DamageNumber dn = Take(newPosition);
            dn.enableNumber = true;
            dn.number = newNumber;
            return dn;
        }

        public DamageNumber Spawn(Vector3 newPosition, string newText)
        {
            DamageNumber dn = Take(newPosition);
            dn.enableNumber = false;
            dn.enableLeftText = true;
            dn.leftText = newText ?? string.Empty;
            return dn;
        }

        public void SetColor(Color newColor) => color = newColor;

        public void SetScale(float newScale) => transform.localScale = Vector3.one * newScale;

        /// <summary>Fills this prefab's pool up to poolSize with inactive copies.</summary>
        public void PrewarmPool()
        {
            Stack<DamageNumber> pool = PoolOf(this);
            while (pool.Count < poolSize)
            {
                DamageNumber dn = Instantiate(this);
                dn.prefab = this;
                dn.gameObject.SetActive(false);
                pool.Push(dn);
            }
        }

        /// <summary>Ends every number on screen at once.</summary>
        public static void ClearActive()
        {
            foreach (DamageNumber dn in new List<DamageNumber>(activeInstances))
                if (dn != null) dn.End();
            activeInstances.Clear();
        }

        protected virtual void Update()
        {
            if (prefab == null) return; // the prefab itself never ages out
            age += Time.deltaTime;
            if (age >= lifetime)
                End();
        }

        private DamageNumber Take(Vector3 position)
        {
            DamageNumber dn = null;
            if (pools.TryGetValue(this, out Stack<DamageNumber> pool))
                while (dn == null && pool.Count > 0) dn = pool.Pop();
            if (dn == null) { dn = Instantiate(this); dn.prefab = this; }
            dn.transform.position = position;
            dn.transform.localScale = transform.localScale;
            dn.color = color;
            dn.age = 0f;
            dn.gameObject.SetActive(true);
            activeInstances.Add(dn);
            return dn;
        }

        private void End()
        {
            activeInstances.Remove(this);
            if (prefab != null && (prefab.enablePooling || pools.ContainsKey(prefab)) && PoolOf(prefab).Count < prefab.poolSize)
            {
                gameObject.SetActive(false);
                PoolOf(prefab).Push(this);
            }
            else
            {
                Destroy(gameObject);
            }
        }

        private static Stack<DamageNumber> PoolOf(DamageNumber key)
        {
            if (!pools.TryGetValue(key, out Stack<DamageNumber> pool))
                pools[key] = pool = new Stack<DamageNumber>();
            return pool;
        }
    }

    /// <summary>
    /// This subclass has an empty body in this stub, while in Damage Numbers Pro it is the
    /// world-space mesh variant with its own rendering.
    /// </summary>
    public class DamageNumberMesh : DamageNumber { }
}
