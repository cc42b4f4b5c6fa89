// Stand-in for the monitor-control kit's CameraPropertyValues: one camera property and its range.
namespace IXVEVO.ExternalDisplayControl.Model.Camera
{
    public class CameraPropertyValues
    {
        public int Minimum { get; set; }
        public int Maximum { get; set; }
        public int SteppingDelta { get; set; } = 1;
        public int CurrentValue { get; set; }
        public bool IsAuto { get; set; }
    }
}
