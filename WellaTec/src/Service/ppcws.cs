/*
 * A client-side SOAP proxy for a remote registration and activation service, together with the
 * header type that carries credentials. Each of the seven operations comes as a blocking method
 * and a Begin/End pair. All three pass the same operation name to the base protocol class, which
 * serializes the arguments as document-literal wrapped elements and posts them to Url. Every
 * blocking method is marked to send AuthHeaderValue as a SOAP header, so callers assign it before
 * calling. Each reply is unwrapped as a single string.
 */
namespace WellaTec.Service {
    using System.Diagnostics;
    using System.Web.Services;
    using System.ComponentModel;
    using System.Web.Services.Protocols;
    using System;
    using System.Xml.Serialization;
    
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="ppcws", Namespace="http://www.evromex.example/")]
    public class ppcws : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        /// <summary>
        /// Backing store for AuthHeaderValue; it stays null until a caller assigns a header.
        /// </summary>
        private AuthHeader authHeaderValueField;
        
        /// <remarks/>
        public ppcws() {
            // Default endpoint set at construction; Url is a public base property, so callers can
            // point the proxy elsewhere before any call.
            this.Url = "https://www.evromex.example/ppcws/ppcws.asmx";
        }
        
        /// <remarks/>
        public AuthHeader AuthHeaderValue {
            get {
                return this.authHeaderValueField;
            }
            set {
                // The object assigned here is serialized as the header of later requests, so
                // replacing it between calls changes the credentials sent.
                this.authHeaderValueField = value;
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapHeaderAttribute("AuthHeaderValue")]
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.evromex.example/ppcRegistrationPK_Process", RequestNamespace="http://www.evromex.example/", ResponseNamespace="http://www.evromex.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string ppcRegistrationPK_Process(string sDeviceID, string sInfo) {
            // The array order must match the parameter order, because the wrapped request writes
            // the arguments as child elements in that order.
            object[] results = this.Invoke("ppcRegistrationPK_Process", new object[] {
                        sDeviceID,
                        sInfo});
            // The response carries its single return value at index 0; a nil result casts to null
            // rather than to an empty string.
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginppcRegistrationPK_Process(string sDeviceID, string sInfo, System.AsyncCallback callback, object asyncState) {
            // Starts the same operation without blocking. The callback runs when the reply
            // arrives, and asyncState is handed back through the returned IAsyncResult.
            return this.BeginInvoke("ppcRegistrationPK_Process", new object[] {
                        sDeviceID,
                        sInfo}, callback, asyncState);
        }
        
        /// <remarks/>
        public string EndppcRegistrationPK_Process(System.IAsyncResult asyncResult) {
            // Blocks until the call begun by the matching Begin method finishes, and rethrows any
            // fault it raised. The IAsyncResult must come from this same proxy.
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapHeaderAttribute("AuthHeaderValue")]
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.evromex.example/ppcRegistration_Process", RequestNamespace="http://www.evromex.example/", ResponseNamespace="http://www.evromex.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string ppcRegistration_Process(string sDeviceID, string sInfo) {
            // Takes the same two arguments as ppcRegistrationPK_Process but goes out under a
            // different SOAPAction and request element name.
            object[] results = this.Invoke("ppcRegistration_Process", new object[] {
                        sDeviceID,
                        sInfo});
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginppcRegistration_Process(string sDeviceID, string sInfo, System.AsyncCallback callback, object asyncState) {
            // The name string must match the blocking method's name, because the base class finds
            // the operation's metadata by it.
            return this.BeginInvoke("ppcRegistration_Process", new object[] {
                        sDeviceID,
                        sInfo}, callback, asyncState);
        }
        
        /// <remarks/>
        public string EndppcRegistration_Process(System.IAsyncResult asyncResult) {
            // Ends a call started by BeginppcRegistration_Process; passing the handle of another
            // operation's call mixes up the reply types.
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.evromex.example/ppcActivation_Process", RequestNamespace="http://www.evromex.example/", ResponseNamespace="http://www.evromex.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [System.Web.Services.Protocols.SoapHeaderAttribute("AuthHeaderValue")]
        public string ppcActivation_Process(string sDeviceID, string sInfo) {
            // The device ID and info travel as plain strings; any formatting or encryption of
            // their contents is left to the caller.
            object[] results = this.Invoke("ppcActivation_Process", new object[] {
                        sDeviceID,
                        sInfo});
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginppcActivation_Process(string sDeviceID, string sInfo, System.AsyncCallback callback, object asyncState) {
            // The asynchronous form of ppcActivation_Process; the arguments go in the same order
            // as for the blocking call.
            return this.BeginInvoke("ppcActivation_Process", new object[] {
                        sDeviceID,
                        sInfo}, callback, asyncState);
        }
        
        /// <remarks/>
        public string EndppcActivation_Process(System.IAsyncResult asyncResult) {
            // Returns the first result element of the finished activation call as a string.
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.evromex.example/ppcReActivate_Process", RequestNamespace="http://www.evromex.example/", ResponseNamespace="http://www.evromex.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [System.Web.Services.Protocols.SoapHeaderAttribute("AuthHeaderValue")]
        public string ppcReActivate_Process(string sDeviceID, string sInfo) {
            // Has the same argument shape as the other activation calls; only the operation name
            // and action differ.
            object[] results = this.Invoke("ppcReActivate_Process", new object[] {
                        sDeviceID,
                        sInfo});
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginppcReActivate_Process(string sDeviceID, string sInfo, System.AsyncCallback callback, object asyncState) {
            // The operation name passed here must match ppcReActivate_Process exactly.
            return this.BeginInvoke("ppcReActivate_Process", new object[] {
                        sDeviceID,
                        sInfo}, callback, asyncState);
        }
        
        /// <remarks/>
        public string EndppcReActivate_Process(System.IAsyncResult asyncResult) {
            // Collects the reactivation reply; an exception from the request surfaces here, not in
            // the Begin call.
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapHeaderAttribute("AuthHeaderValue")]
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.evromex.example/ResendPassword_Process", RequestNamespace="http://www.evromex.example/", ResponseNamespace="http://www.evromex.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string ResendPassword_Process(string sEmail) {
            // Takes a single argument, so the request array has one element and the wrapped
            // request has one child element.
            object[] results = this.Invoke("ResendPassword_Process", new object[] {
                        sEmail});
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginResendPassword_Process(string sEmail, System.AsyncCallback callback, object asyncState) {
            // The asynchronous form of ResendPassword_Process, with a one-element argument array.
            return this.BeginInvoke("ResendPassword_Process", new object[] {
                        sEmail}, callback, asyncState);
        }
        
        /// <remarks/>
        public string EndResendPassword_Process(System.IAsyncResult asyncResult) {
            // Unwraps the single string returned by the password resend operation.
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapHeaderAttribute("AuthHeaderValue")]
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.evromex.example/UpdateVersion_Process", RequestNamespace="http://www.evromex.example/", ResponseNamespace="http://www.evromex.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string UpdateVersion_Process(string sVersionName, string sVersionNum) {
            // The two version strings are sent unchanged, and the reply is whatever string the
            // server returns.
            object[] results = this.Invoke("UpdateVersion_Process", new object[] {
                        sVersionName,
                        sVersionNum});
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginUpdateVersion_Process(string sVersionName, string sVersionNum, System.AsyncCallback callback, object asyncState) {
            // The asynchronous form of UpdateVersion_Process; name and number are sent in that
            // order.
            return this.BeginInvoke("UpdateVersion_Process", new object[] {
                        sVersionName,
                        sVersionNum}, callback, asyncState);
        }
        
        /// <remarks/>
        public string EndUpdateVersion_Process(System.IAsyncResult asyncResult) {
            // Returns the first result element of the finished version update call.
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapHeaderAttribute("AuthHeaderValue")]
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.evromex.example/ppcActivateProdKey_Process", RequestNamespace="http://www.evromex.example/", ResponseNamespace="http://www.evromex.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string ppcActivateProdKey_Process(string sInfo) {
            // Unlike the other activation operations, this one sends no device ID, only the info
            // string.
            object[] results = this.Invoke("ppcActivateProdKey_Process", new object[] {
                        sInfo});
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginppcActivateProdKey_Process(string sInfo, System.AsyncCallback callback, object asyncState) {
            // The asynchronous form of ppcActivateProdKey_Process, with a one-element argument
            // array.
            return this.BeginInvoke("ppcActivateProdKey_Process", new object[] {
                        sInfo}, callback, asyncState);
        }
        
        /// <remarks/>
        public string EndppcActivateProdKey_Process(System.IAsyncResult asyncResult) {
            // Unwraps the reply of the product key activation call as a string.
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
    }
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.evromex.example/")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://www.evromex.example/", IsNullable=false)]
    public class AuthHeader : System.Web.Services.Protocols.SoapHeader {
        
        /// <summary>
        /// Serialized as the UserName child element of the header, in the service's XML namespace.
        /// </summary>
        private string userNameField;
        
        /// <summary>
        /// Serialized as the Password child element, next to UserName, whenever the header is sent.
        /// </summary>
        private string passwordField;

        /// <summary>
        /// On reading, this collects any attributes on the header element that match no property;
        /// on writing, it emits whatever it holds.
        /// </summary>
        private System.Xml.XmlAttribute[] anyAttrField;

        /// <remarks/>
        public string UserName {
            get {
                return this.userNameField;
            }
            set {
                this.userNameField = value;
            }
        }
        
        /// <remarks/>
        public string Password {
            get {
                return this.passwordField;
            }
            set {
                this.passwordField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAnyAttributeAttribute()]
        public System.Xml.XmlAttribute[] AnyAttr {
            get {
                return this.anyAttrField;
            }
            set {
                this.anyAttrField = value;
            }
        }
    }
}
