/*
 * SOAP client proxy for a license service with one operation. GetLicense sends a byte array as a
 * base64 element in a literal, wrapped document message through the inherited Invoke, and returns
 * the first result value as bytes. The constructor sets no endpoint, so Url must be assigned
 * before calling.
 */
namespace ReportingPlus.LicenseEngine {
    using System.Diagnostics;
    using System.Web.Services;
    using System.ComponentModel;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;
    
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="LicenseEngineSoap", Namespace="http://vendor.example/ReportingPlus/LicenseEngine/")]
    public class LicenseEngine : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        /// <remarks/>
        public LicenseEngine() {
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://vendor.example/ReportingPlus/LicenseEngine/GetLicense", RequestNamespace="http://vendor.example/ReportingPlus/LicenseEngine/", ResponseNamespace="http://vendor.example/ReportingPlus/LicenseEngine/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [return: System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")]
        public byte[] GetLicense([System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] content) {
            // The operation name and the one-element argument array are matched to the SOAP method
            // described by this method's attributes.
            object[] results = this.Invoke("GetLicense", new object[] {
                        content});
            // Element 0 of the result array is the base64-decoded return value.
            return ((byte[])(results[0]));
        }
    }
}
