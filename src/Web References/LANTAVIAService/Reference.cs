/*
 * Calls the update web service over SOAP: the constructor fixes the endpoint from
 * Environment.UpdateServerURL, and UpdateInstallationV4 sends its five arguments as one wrapped
 * literal request and returns the reply as a string.
 */
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;

namespace LANTAVIA.LANTAVIAService
{
	/// <summary>
	/// The Web Reference to the update web service (LANTAVIA.asmx on the update server).
	/// </summary>
	[WebServiceBinding(Name = "LANTAVIAServiceSoap", Namespace = "http://tempuri.org/")]
	public class LANTAVIAService : SoapHttpClientProtocol
	{
		public LANTAVIAService()
		{
			// Read once here, so later changes to UpdateServerURL do not move an existing
			// instance.
			this.Url = Environment.UpdateServerURL + "LANTAVIA.asmx";
		}

		[SoapDocumentMethod("http://tempuri.org/UpdateInstallationV4", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public string UpdateInstallationV4(int licence, string machine, string version, string user, string debug)
		{
			object[] results = this.Invoke("UpdateInstallationV4", new object[] { licence, machine, version, user, debug });
			return (string)results[0];
		}
	}
}
