using System;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedHVAC
    {
        public CPLLCSDKPairedHVAC(CPLLCSDKPlatform platform, CPLLCHVACDevice device, bool debug) { throw new NotImplementedException(); }
        public string UxCategory { get; }
    }
}
