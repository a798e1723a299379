/*
 * Immutable description of one server endpoint, all as strings (URL, security mode name, policy);
 * UAClient's discovery methods build one for each endpoint found.
 */
namespace SolreZo.OPCLib {
    public class EndpointInformation {		
	    public string EndpointUrl { get; private set; }
	    public string SecurityMode { get; private set; }
        public string SecurityPolicy { get; private set; }	
         
        public EndpointInformation(string endpointUrl, string securityMode, string securityPolicy)
        {
            EndpointUrl = endpointUrl;
            SecurityMode = securityMode;
            SecurityPolicy = securityPolicy;
        }
	}

}
