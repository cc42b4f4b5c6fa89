/*
 * Converts display feature definitions into serializable setting records. DisplaySettingBuilder
 * maps each definition to a DisplaySetting that holds its label, lowercase type name and current
 * value. It also attaches a DisplayMeta that describes ranges, choices, defaults and the enabled
 * and visible flags. Compound definitions are converted recursively into nested lists of settings
 * and metas, and children that fail conversion are left out.
 */
using IXVEVO.ExternalDisplayControl.Enumerations;
using System.Collections.Generic;
using System.Linq;

namespace DisplayManagerCore
{
    /// <summary>
    /// Type holds the lowercase name of the feature type, such as "int" or "compound". ValueString
    /// is filled only for string features.
    /// </summary>
    public class DisplaySetting
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public object? Value { get; set; }
        public object? ValueString { get; set; }

        public DisplayMeta? DisplayMeta { get; set; }

        public List<DisplaySetting>? ValueCompound { get; set; }// Only for compound settings

    };

    /// <summary>
    /// Enable and Visible default to true, but CreateMeta overwrites both from the definition.
    /// </summary>
    public class DisplayMeta
    {
        // Serializable version of FeatureDefinition
        public object? DefaultValue { get; set; }
        public object? DefaultValueString { get; set; }
        public string? Name { get; set; }
        public List<string>? PossibleValues { get; set; }
        public int? RangeMax { get; set; }
        public int? RangeMin { get; set; }
        public int? RangeStep { get; set; }
        public bool ReadOnly { get; set; }
        public string? Type { get; set; }

        public List<DisplayMeta>? Compound { get; set; }// Only for compound settings

        public bool Enable { get; set; } = true;
        public bool Visible { get; set; } = true;
    };

    public class DisplaySettingBuilder
    {
        // Creates a DisplaySetting from a FeatureDefinition
        public static DisplaySetting? CreateSetting(FeatureDefinition featureDefinition)
        {
            DisplayFeatureType type = featureDefinition.Type;
            var setting = new DisplaySetting
            {
                Name = featureDefinition.Label,
                DisplayMeta = CreateMeta(featureDefinition),
                Type = type.ToString().ToLower()
            };

            switch (type)
            {
                case DisplayFeatureType.Int:
                case DisplayFeatureType.Enum:
                case DisplayFeatureType.Bool:
                    setting.Value = featureDefinition.GetValue();
                    break;
                case DisplayFeatureType.String:
                    setting.Value = featureDefinition.GetValue();
                    setting.ValueString = featureDefinition.GetValue();
                    break;
                case DisplayFeatureType.Compound:
                    if (featureDefinition is not CompoundFeatureDefinition compoundDef)
                    {
                        Serilog.Log.Error($"Feature '{featureDefinition.Label}' is defined as Compound but does not have a valid definition.");
                        return null;
                    }
                    var settings = compoundDef.Settings;
                    setting.ValueCompound = new List<DisplaySetting>();
                    // Children that convert to null are dropped, so ValueCompound can be shorter
                    // than Settings.
                    foreach (var subDef in settings)
                    {
                        var subSetting = CreateSetting(subDef);
                        if (subSetting != null)
                        {
                            setting.ValueCompound.Add(subSetting);
                        }
                    }
                    break;
            }

            return setting;
        }

        /// <summary>
        /// Returns null and logs an error when the definition's runtime class does not match its
        /// Type. Example for Int with MinValue 0 and MaxValue 100: RangeMin 0, RangeMax 100,
        /// RangeStep 1, and DefaultValue 100, which is the maximum.
        /// </summary>
        protected static DisplayMeta? CreateMeta(FeatureDefinition featureDefinition)
        {
            var meta = new DisplayMeta
            {
                Name = featureDefinition.Label,
                Type = featureDefinition.Type.ToString().ToLower(),
                Enable = featureDefinition.IsEnable,
                Visible = featureDefinition.IsVisible
            };

            switch (featureDefinition.Type)
            {
                case DisplayFeatureType.Int:
                    if (featureDefinition is not IntFeatureDefinition intDef)
                    {
                        Serilog.Log.Error($"Feature '{featureDefinition.Label}' is defined as Int but does not have a valid definition.");
                        return null;
                    }
                    meta.RangeMin = intDef.MinValue;
                    meta.RangeMax = intDef.MaxValue;
                    meta.RangeStep = 1;
                    meta.DefaultValue = intDef.MaxValue;
                    break;
                case DisplayFeatureType.Enum:
                    if (featureDefinition is not EnumFeatureDefinition enumDef)
                    {
                        Serilog.Log.Error($"Feature '{featureDefinition.Label}' is defined as Enum but does not have a valid definition.");
                        return null;
                    }
                    meta.PossibleValues = enumDef.PossibleValues;
                    // FirstOrDefault leaves DefaultValue null when the list is empty.
                    meta.DefaultValue = enumDef.PossibleValues.FirstOrDefault();
                    break;
                case DisplayFeatureType.Bool:
                    if (featureDefinition is not BoolFeatureDefinition boolDef)
                    {
                        Serilog.Log.Error($"Feature '{featureDefinition.Label}' is defined as Bool but does not have a valid definition.");
                        return null;
                    }
                    meta.PossibleValues = new List<string> { "true", "false" };
                    meta.DefaultValue = boolDef.DefaultValue;
                    break;
                case DisplayFeatureType.String:
                    if (featureDefinition is not StringFeatureDefinition strDef)
                    {
                        Serilog.Log.Error($"Feature '{featureDefinition.Label}' is defined as String but does not have a valid definition.");
                        return null;
                    }
                    meta.ReadOnly = strDef.IsReadOnly;
                    meta.DefaultValue = string.Empty;
                    meta.PossibleValues = new List<string>();
                    meta.DefaultValueString = string.Empty;
                    break;
                case DisplayFeatureType.Compound:
                    if (featureDefinition is not CompoundFeatureDefinition compoundDef)
                    {
                        Serilog.Log.Error($"Feature '{featureDefinition.Label}' is defined as Compound but does not have a valid definition.");
                        return null;
                    }

                    meta.Compound = new List<DisplayMeta>();
                    foreach (var subDef in compoundDef.Settings)
                    {
                        // As with settings, child metas that fail are skipped, so Compound can
                        // hold fewer entries than Settings.
                        var subMeta = CreateMeta(subDef);
                        if (subMeta != null)
                        {
                            meta.Compound.Add(subMeta);
                        }
                    }

                    break;
            }

            return meta;
        }
    };

}
