// Stand-in's own model (not part of the kit): a monitor's built-in camera held in memory, with its
// UVC properties (value and range), field of view and AI features. The kit's camera handler answers
// from it.
using System.Collections.Generic;
using System.Linq;
using IXVEVO.ExternalDisplayControl.Enumerations;
using IXVEVO.ExternalDisplayControl.Model.Camera;

namespace IXVEVO.ExternalDisplayControl
{
    public class VirtualCamera
    {
        /// <summary>The white-balance value that callers pass to switch it to automatic.</summary>
        public const int AutoWhiteBalance = 1;

        private readonly Dictionary<string, CameraPropertyValues> _defaults = new Dictionary<string, CameraPropertyValues>();
        internal readonly object Sync = new object();

        public VirtualCamera(string name, string devicePath)
        {
            Name = name;
            DevicePath = devicePath;
        }

        public string Name { get; }
        public string DevicePath { get; }

        /// <summary>UVC properties by name: Brightness, Contrast, BackLightCompensation, Pan, Tilt, Zoom, Saturation, WhiteBalance.</summary>
        public Dictionary<string, CameraPropertyValues> Properties { get; } = new Dictionary<string, CameraPropertyValues>();
        /// <summary>Field of view; null when the camera has none to choose.</summary>
        public FOVType? FieldOfView { get; set; }
        /// <summary>Face auto-exposure; null when the camera lacks it.</summary>
        public bool? FaceAE { get; set; }
        /// <summary>AI features by name: AutoFraming, BGBlur, FaceAE, HDR.</summary>
        public Dictionary<string, bool> AIFeatures { get; } = new Dictionary<string, bool>();

        public VirtualCamera Property(string name, int value, int minimum, int maximum, bool isAuto = false)
        {
            Properties[name] = new CameraPropertyValues { CurrentValue = value, Minimum = minimum, Maximum = maximum, IsAuto = isAuto };
            _defaults[name] = Copy(Properties[name]);
            return this;
        }

        internal bool TryGet(string name, out CameraPropertyValues values)
        {
            lock (Sync)
            {
                values = Properties.TryGetValue(name, out var current) ? Copy(current) : null!;
                return values != null;
            }
        }

        /// <summary>Sets a property within its range; white balance goes automatic on AutoWhiteBalance.</summary>
        internal bool TrySet(string name, int value)
        {
            lock (Sync)
            {
                if (!Properties.TryGetValue(name, out var current))
                {
                    return false;
                }
                if (name == "WhiteBalance" && value == AutoWhiteBalance)
                {
                    current.IsAuto = true;
                    return true;
                }
                if (value < current.Minimum || value > current.Maximum)
                {
                    return false;
                }
                current.CurrentValue = value;
                current.IsAuto = false;
                return true;
            }
        }

        internal void Reset()
        {
            lock (Sync)
            {
                foreach (var name in _defaults.Keys)
                {
                    Properties[name] = Copy(_defaults[name]);
                }
                FieldOfView = FieldOfView.HasValue ? FOVType.Wide : null;
                foreach (var name in AIFeatures.Keys.ToList())
                {
                    AIFeatures[name] = false;
                }
            }
        }

        private static CameraPropertyValues Copy(CameraPropertyValues v) =>
            new CameraPropertyValues { CurrentValue = v.CurrentValue, Minimum = v.Minimum, Maximum = v.Maximum, SteppingDelta = v.SteppingDelta, IsAuto = v.IsAuto };

        /// <summary>An HP AI camera (vid_03f0&amp;pid_06b5) as built into a conferencing monitor.</summary>
        public static VirtualCamera Sample(string monitorSerialNumber)
        {
            var camera = new VirtualCamera("HP 5MP Camera",
                $@"\\?\usb#vid_03f0&pid_06b5&mi_00#{monitorSerialNumber.ToLowerInvariant()}#{{e5323777-f976-4f5b-9b55-b94699c46e44}}\global")
            {
                FieldOfView = FOVType.Wide,
                FaceAE = false,
            };
            camera.Property("Brightness", 50, 0, 100)
                .Property("Contrast", 50, 0, 100)
                .Property("BackLightCompensation", 0, 0, 1)
                .Property("Pan", 0, -10, 10)
                .Property("Tilt", 0, -10, 10)
                .Property("Zoom", 100, 100, 400)
                .Property("Saturation", 64, 0, 128)
                .Property("WhiteBalance", 4600, 2800, 6500, isAuto: true);
            foreach (var feature in new[] { "AutoFraming", "BGBlur", "FaceAE", "HDR" })
            {
                camera.AIFeatures[feature] = false;
            }
            return camera;
        }
    }
}
