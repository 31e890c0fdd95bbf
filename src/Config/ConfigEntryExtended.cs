/*
 * Wraps a BepInEx ConfigEntry so that values written through Value or BoxedValue are clamped
 * against optional Min and Max rules. The rules live only in this wrapper, and both getters read
 * straight from the entry. Writes made directly on the ConfigEntry therefore skip clamping until
 * another rule is added.
 */
using System.Collections.Generic;
using BepInEx.Configuration;

namespace Skins.Config
{
    public partial class ConfigEntryExtended<T>
    {
        private ConfigEntry<T> _entry;

        /// <summary>
        /// Values set through this wrapper are clamped, and adding a rule clamps the value the
        /// underlying entry already holds.
        /// </summary>
        public T Value
        {
            get => _entry.Value;
            set => _entry.Value = Enforce(value);
        }

        public object BoxedValue
        {
            get => _entry.BoxedValue;
            // The cast to T throws InvalidCastException when a value of another type is assigned.
            set => _entry.BoxedValue = Enforce((T)value);
        }

        /// <summary>
        /// Holds at most one value per rule kind, because AddRule refuses a second rule of the same
        /// kind and keeps the first value.
        /// </summary>
        private Dictionary<ConfigEntryRule, T>_rules = new Dictionary<ConfigEntryRule, T>();

        public bool AddRule(ConfigEntryRule rule, T ruleValue)
        {
            if (_rules.TryAdd(rule, ruleValue))
            {
                // Only the newly added rule is checked here, through the two-argument Enforce, not
                // the whole rule set.
                _entry.Value = Enforce(_entry.Value, rule);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Applies each stored rule in turn. With Min 0 and Max 10, setting 15 gives 10 and setting
        /// -3 gives 0. Comparer&lt;T&gt;.Default throws when T is not comparable, but only once a
        /// rule exists.
        /// </summary>
        private T Enforce(T val)
        {
            foreach (var (rule, ruleVal) in _rules)
                switch (rule)
                {
                    case ConfigEntryRule.Min:
                        if (Comparer<T>.Default.Compare(val, ruleVal) < 0)
                        {
                            val = ruleVal;
                        }
                        break;
                    case ConfigEntryRule.Max:
                        if (Comparer<T>.Default.Compare(val, ruleVal) > 0)
                        {
                            val = ruleVal;
                        }
                        break;
                }
            return val;
        }

        private T Enforce(T val, ConfigEntryRule rule) {
            if (!_rules.TryGetValue(rule, out var ruleVal))
            {
                return val;
            }

            switch (rule)
            {
                case ConfigEntryRule.Min:
                    if (Comparer<T>.Default.Compare(val, ruleVal) < 0)
                    {
                        val = ruleVal;
                    }
                    break;
                case ConfigEntryRule.Max:
                    if (Comparer<T>.Default.Compare(val, ruleVal) > 0)
                    {
                        val = ruleVal;
                    }
                    break;
            }
            return val;
        }

        /// <summary>
        /// Each conversion builds a new wrapper with an empty rule set, so rules added to one
        /// wrapper are not seen by another made from the same entry.
        /// </summary>
        public static implicit operator ConfigEntryExtended<T>(ConfigEntry<T> entry)
        {
            return new ConfigEntryExtended<T>(entry);
        }

        public ConfigEntryExtended(ConfigEntry<T> entry)
        {
            _entry = entry;
        }
    }
}
