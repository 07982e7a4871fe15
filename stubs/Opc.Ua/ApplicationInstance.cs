// Stand-in for ApplicationInstance of Opc.Ua.Configuration (OPC Foundation UA .NET Standard, not
// served here), written from its caller (src/Routes/OT/OpcUaAdapter.cs). The OPC UA PKI is not
// rebuilt: no application certificate is looked up or created, so the check reports false.
namespace Opc.Ua.Configuration
{
    public class ApplicationInstance
    {
        public ApplicationConfiguration? ApplicationConfiguration { get; set; }

        public ValueTask<bool> CheckApplicationInstanceCertificatesAsync(bool silent, ushort lifeTimeInMonths = 0) =>
            ValueTask.FromResult(false);
    }
}
