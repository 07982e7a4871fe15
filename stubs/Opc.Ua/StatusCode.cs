// Stand-in for StatusCode, StatusCodes, ServiceResult, ServiceResultException, Variant and
// DataValue of Opc.Ua (OPC Foundation UA .NET Standard, not served here), written from their
// caller (src/Routes/OT/OpcUaAdapter.cs). The OPC UA stack is not rebuilt: these are plain values.
namespace Opc.Ua
{
    /// <summary>An OPC UA status code; the top two bits give its severity (10 = bad).</summary>
    public struct StatusCode
    {
        public uint Code { get; }

        public StatusCode(uint code)
        {
            Code = code;
        }

        public static bool IsBad(StatusCode code) => (code.Code & 0x80000000) != 0;

        public static implicit operator StatusCode(uint code) => new StatusCode(code);

        public override string ToString() => StatusCodes.GetName(Code);
    }

    public static class StatusCodes
    {
        public const uint Good = 0x00000000;
        public const uint BadNothingToDo = 0x800F0000;
        public const uint BadCertificateUntrusted = 0x801A0000;
        public const uint BadNodeIdUnknown = 0x80340000;
        public const uint BadAttributeIdInvalid = 0x80350000;
        public const uint BadConfigurationError = 0x80890000;
        public const uint BadNotConnected = 0x808A0000;

        internal static string GetName(uint code) => code switch
        {
            Good => "Good",
            BadNothingToDo => "BadNothingToDo",
            BadNodeIdUnknown => "BadNodeIdUnknown",
            BadAttributeIdInvalid => "BadAttributeIdInvalid",
            BadConfigurationError => "BadConfigurationError",
            BadNotConnected => "BadNotConnected",
            _ => $"0x{code:X8}"
        };
    }

    /// <summary>The outcome of a service call.</summary>
    public class ServiceResult
    {
        public StatusCode StatusCode { get; }

        public ServiceResult(StatusCode statusCode)
        {
            StatusCode = statusCode;
        }

        public static bool IsBad(ServiceResult? result) => result != null && StatusCode.IsBad(result.StatusCode);

        public static implicit operator ServiceResult(uint code) => new ServiceResult(code);

        public override string ToString() => StatusCode.ToString();
    }

    public class ServiceResultException : Exception
    {
        public uint StatusCode { get; }

        public ServiceResultException(uint statusCode, string message) : base(message)
        {
            StatusCode = statusCode;
        }
    }

    /// <summary>A value of any OPC UA built-in type.</summary>
    public struct Variant
    {
        public object? Value { get; }

        public Variant(object? value)
        {
            Value = value;
        }
    }

    /// <summary>A value with its status.</summary>
    public class DataValue
    {
        public Variant WrappedValue { get; }
        public StatusCode StatusCode { get; }

        public DataValue(Variant value) : this(value, StatusCodes.Good) { }

        public DataValue(Variant value, StatusCode statusCode)
        {
            WrappedValue = value;
            StatusCode = statusCode;
        }

        public object? Value => WrappedValue.Value;
    }
}
