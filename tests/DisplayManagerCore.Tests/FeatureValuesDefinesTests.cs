/*
 * Checks the two-way mapping between device features and VCP sub-function values. Every label a
 * feature gives for a value must map back to that value in any letter case. Every feature with an
 * on value must have a distinct off value that reads back as the right boolean. Pairs a feature
 * does not know come out as -1, false or an empty label. The tests sweep every FeatureName against
 * every distinct VCPSubFunction, so a new enum member is covered without editing them.
 */
using DisplayManagerCore.Defines;
using IXVEVO.ExternalDisplayControl.Enumerations;

namespace DisplayManagerCore.Tests;

public class FeatureValuesDefinesTests
{
    /// <summary>
    /// Distinct drops enum members that share a numeric value, so each value is tried once per
    /// feature instead of once per alias.
    /// </summary>
    private static readonly VCPSubFunction[] AllValues = Enum.GetValues(typeof(VCPSubFunction)).Cast<VCPSubFunction>().Distinct().ToArray();
    private static readonly FeatureName[] AllFeatures = Enum.GetValues(typeof(FeatureName)).Cast<FeatureName>().ToArray();

    [Fact]
    public void EveryLabelMapsBackToItsValueInAnyCase()
    {
        var labelled = new HashSet<FeatureName>();
        foreach (var feature in AllFeatures)
        {
            foreach (var value in AllValues)
            {
                if (FeatureValuesDefines.GetVCPSubFunctionString(feature, value, out var label))
                {
                    labelled.Add(feature);
                    Assert.Equal(value, FeatureValuesDefines.GetVCPSubFunction(feature, label));
                    // Upper-casing the label checks that the label lookup ignores case; a
                    // case-sensitive map would fail here for any label with lower-case letters.
                    Assert.Equal(value, FeatureValuesDefines.GetVCPSubFunction(feature, label.ToUpperInvariant()));
                }
            }
        }

        // Passes only if every listed feature is among the labelled ones, so losing the labels of
        // any one of them fails, while extra labelled features are allowed.
        Assert.Superset(new HashSet<FeatureName>
        {
            FeatureName.InputSource, FeatureName.ColorPreset, FeatureName.BlackStretch, FeatureName.PowerMode, FeatureName.PortMode,
            FeatureName.UsbcConfigurationStatus, FeatureName.ResponseTime, FeatureName.HDR, FeatureName.ConferencingMode,
            FeatureName.SplitScreen, FeatureName.AudioPreset,
        }, labelled);
    }

    [Fact]
    public void EveryOnOffFeatureMapsBothStatesToDistinctValuesAndBack()
    {
        // Features whose on value is NONE are left out, so only features with an on/off pair reach
        // the loop.
        var onOff = AllFeatures.Where(f => FeatureValuesDefines.GetVCPSubFunction(f, true) != VCPSubFunction.NONE).ToList();

        foreach (var feature in onOff)
        {
            var on = FeatureValuesDefines.GetVCPSubFunction(feature, true);
            var off = FeatureValuesDefines.GetVCPSubFunction(feature, false);
            Assert.NotEqual(on, off);
            Assert.True(FeatureValuesDefines.GetVCPSubFunctionBool(feature, on, out var onState) && onState, $"{feature} on");
            Assert.True(FeatureValuesDefines.GetVCPSubFunctionBool(feature, off, out var offState) && !offState, $"{feature} off");
        }
        // These two checks keep the loop from passing on an empty list if the filter above stopped
        // matching anything.
        Assert.Contains(FeatureName.HotPlugDetection, onOff);
        Assert.Contains(FeatureName.ITAdminDisableDisplayAudioMenu, onOff);
    }

    [Fact]
    public void WhatAFeatureDoesNotKnowMapsToMinusOne()
    {
        // -1 is what a lookup gives for a label or boolean the feature has no mapping for: VGA is
        // not an InputSource label here, and Brightness has no on value.
        Assert.Equal(-1, (int)FeatureValuesDefines.GetVCPSubFunction(FeatureName.InputSource, "VGA"));
        Assert.Equal(-1, (int)FeatureValuesDefines.GetVCPSubFunction(FeatureName.Brightness, true));
        Assert.False(FeatureValuesDefines.GetVCPSubFunctionString(FeatureName.InputSource, VCPSubFunction.HDR_MODE, out var label));
        // A failed lookup still sets the out label to an empty string, not null.
        Assert.Equal(string.Empty, label);
        Assert.False(FeatureValuesDefines.GetVCPSubFunctionBool(FeatureName.HotPlugDetection, VCPSubFunction.InputHDMI1, out _));
    }
}
