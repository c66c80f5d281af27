// Stand-in for LookingGlass, the optional item stats overlay: an item's stat definition and the
// table of definitions by item index.
using System;
using System.Collections.Generic;

namespace LookingGlass.ItemStatsNameSpace
{
    public class ItemStatsDef
    {
        public enum ValueType
        {
            Utility,
            Death,
            Gold
        }

        public enum MeasurementUnits
        {
            Percentage,
            Seconds
        }

        public List<string> descriptions = new List<string>();
        public List<ValueType> valueTypes = new List<ValueType>();
        public List<MeasurementUnits> measurementUnits = new List<MeasurementUnits>();
        public Func<int, List<float>> calculateValuesFlat;
    }

    public static class ItemDefinitions
    {
        public static Dictionary<int, ItemStatsDef> allItemDefinitions = new Dictionary<int, ItemStatsDef>();
    }
}
