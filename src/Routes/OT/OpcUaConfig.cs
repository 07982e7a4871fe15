using Opc.Ua;

namespace TalroTix.Routes.OT
{
    /// <summary>
    /// OPC-UA treats security as two independent policies:
    /// 1. Transport policy keys certificates and encryption.
    /// 2. Authentication policy decides whether the Session uses anonymous or userName.
    /// </summary>
    public class OpcUaConfig
    {
        /// <summary>
        /// Default targets the local machine on port 4840; a remote broker needs this overridden.
        /// </summary>
        public string EndpointUrl { get; set; } = "opc.tcp://localhost:4840";
        
        // Authentication Policy
        public bool AutoAcceptUntrustedCertificates { get; set; } = false;
        public bool SuppressNonceValidationErrors { get; set; } = false;
        public OpcUaAuthMode AuthMode { get; set; } = OpcUaAuthMode.Anonymous;
        /// <summary>
        /// Only read when AuthMode selects user-name login.
        /// </summary>
        public string User { get; set; } = "";
        public string Password { get; set; } = "";
        
        // Transport Security Policy
        public bool UseSecurity { get; set; } = false;
        /// <summary>
        /// Only applies when UseSecurity is true; None leaves the transport unencrypted.
        /// </summary>
        public OpcUaSecurityPolicy SecurityPolicy { get; set; } = OpcUaSecurityPolicy.None;
        public OpcUaMessageSecurity MessageSecurity { get; set; } = OpcUaMessageSecurity.None;
        
        // Session connection lifecycle
        public int Timeout { get; set; } = 90000; 
        /// <summary>
        /// SessionTimeout and KeepAliveInterval are in milliseconds; keep-alive should stay well
        /// below the session timeout.
        /// </summary>
        public int SessionTimeout { get; set; } = 60000;
        public int KeepAliveInterval { get; set; } = 5000;
        
        // Browse mode for unknown node structure
        public bool UseBrowsePath { get; set; } = false;
        public string BrowseRootPath { get; set; } = "Objects";
        /// <summary>
        /// A negative index means no namespace has been chosen for browsing.
        /// </summary>
        public int BrowseNamespaceIndex { get; set; } = -1;
        public bool BrowseOnValueChange { get; set; } = false;
    }
}
