using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;

namespace AllaTor.WebReference
{
    /// <summary>
    /// SOAP client proxy of the web service (EconService.asmx, class DrabeRo.Service1), as a web
    /// reference to its WSDL makes it; it holds only the call that the installer makes.
    /// </summary>
    [WebServiceBinding(Name = "Service1Soap", Namespace = "http://tempuri.org/")]
    public partial class Service1 : SoapHttpClientProtocol
    {
        [SoapDocumentMethod("http://tempuri.org/Ping", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string Ping(string key)
        {
            object[] results = this.Invoke("Ping", new object[] { key });
            return ((string)(results[0]));
        }
    }
}
