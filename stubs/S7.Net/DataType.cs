// Stand-in for DataType of S7.Net (S7netplus, not served here), written from its caller
// (src/Routes/OT/OT.cs, SiemensS7Adapter): the memory areas of an S7 CPU.
namespace S7.Net
{
    public enum DataType
    {
        Input,
        Output,
        Memory,
        DataBlock,
        Timer,
        Counter
    }
}
