/*
 * SOAP client proxy for a remote data-space service. Each public method packs its arguments into
 * an object array and passes that array, with the operation name, to the inherited Invoke. It then
 * casts the first element of the returned array to the declared result type. Byte arrays travel as
 * base64 elements in literal, wrapped document messages, so callers pass and receive raw bytes.
 * The constructor sets no endpoint, so the inherited Url property has to be assigned before any
 * call.
 */
namespace ReportingPlus.DSEngine {
    using System.Diagnostics;
    using System.Web.Services;
    using System.ComponentModel;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;
    
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="DSEngineSoap", Namespace="http://vendor.example/InForum/DataSpaceEngine/")]
    public class DSEngine : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        /// <remarks/>
        public DSEngine() {
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://vendor.example/InForum/DataSpaceEngine/GetDataSpace", RequestNamespace="http://vendor.example/InForum/DataSpaceEngine/", ResponseNamespace="http://vendor.example/InForum/DataSpaceEngine/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [return: System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")]
        public byte[] GetDataSpace([System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] content) {
            // Invoke serializes these values by position against this method's signature, so the
            // array order must match the parameter order.
            object[] results = this.Invoke("GetDataSpace", new object[] {
                        content});
            // Invoke returns the deserialized response values. Element 0 is the return value,
            // already decoded from base64 into bytes.
            return ((byte[])(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://vendor.example/InForum/DataSpaceEngine/GetAdditions", RequestNamespace="http://vendor.example/InForum/DataSpaceEngine/", ResponseNamespace="http://vendor.example/InForum/DataSpaceEngine/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [return: System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")]
        public byte[] GetAdditions(string documentToken, string userToken) {
            // Both tokens are sent as plain string elements. Only the response is base64-decoded.
            object[] results = this.Invoke("GetAdditions", new object[] {
                        documentToken,
                        userToken});
            return ((byte[])(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://vendor.example/InForum/DataSpaceEngine/PutAdditions", RequestNamespace="http://vendor.example/InForum/DataSpaceEngine/", ResponseNamespace="http://vendor.example/InForum/DataSpaceEngine/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public int PutAdditions(string documentToken, string userToken, [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] content) {
            // Content is sent as base64, while the two tokens stay plain strings.
            object[] results = this.Invoke("PutAdditions", new object[] {
                        documentToken,
                        userToken,
                        content});
            // The unboxing cast expects the single response value to be an int. A reply of any
            // other type throws InvalidCastException here.
            return ((int)(results[0]));
        }
        
        /// <remarks/>
        public new void CancelAsync(object userState) {
            // This hides the base member with new and forwards to it unchanged, so cancelling
            // pending asynchronous calls by their user-state object works as in the base class.
            base.CancelAsync(userState);
        }
    }
}
