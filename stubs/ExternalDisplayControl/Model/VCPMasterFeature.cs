// Stand-in for the monitor-control kit's VCPMasterFeature: one feature of a monitor's capabilities,
// with the values it accepts (null for a continuous feature).
using System.Collections.Generic;
using IXVEVO.ExternalDisplayControl.Enumerations;

namespace IXVEVO.ExternalDisplayControl.Model
{
    public class VCPMasterFeature
    {
        public VCPMasterFunction MasterFeature { get; set; }

        public List<VCPSubFunction>? SubFeatures { get; set; }
    }
}
