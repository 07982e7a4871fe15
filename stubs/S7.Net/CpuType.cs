// Stand-in for CpuType of S7.Net (S7netplus, not served here), written from its callers
// (src/Routes/OT/SiemensS7Config.cs, OT.cs and the CPU names RouteHandler.Validators.cs accepts): the
// Siemens CPU families a Plc can be opened for.
namespace S7.Net
{
    public enum CpuType
    {
        S7200,
        S7300,
        S7400,
        S71200,
        S71500
    }
}
