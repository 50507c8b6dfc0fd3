/*
 * Sets up WCF services for JSON over HTTP. Applied to a service class, the attribute raises the
 * message size limits on its web and custom HTTP bindings. It also adds a shared error handler to
 * every channel dispatcher and replaces each endpoint's behaviors with a WebHttpBehavior subclass.
 * That subclass in turn replaces its endpoint's error handlers with a new handler instance. The
 * handler logs each exception and returns it as a JSON body with status 500. Setup errors are
 * logged rather than thrown, so any configuration applied before the error stays in place.
 */
using System;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.ServiceModel.Dispatcher;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;
using System.Collections.ObjectModel;

using ZentaRel.RenmeTo.Utilities;

namespace ZentaRel.RenmeTo.Services
{
    public class RenmeToExtendedWebHttpBehavior : WebHttpBehavior
    {
        protected override void AddServerErrorHandlers(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            try
            {
                // Clearing first removes any handlers already on this endpoint's channel
                // dispatcher, so afterwards the new handler is the only one there.
                endpointDispatcher.ChannelDispatcher.ErrorHandlers.Clear();
                endpointDispatcher.ChannelDispatcher.ErrorHandlers.Add(new RenmeToServiceErrorHandler());
            }
            catch (Exception ex)
            {
                LoggingService.LogError(LoggingCategories.Services, "An unknown error occurred: " + ex.Message, ex);
            }
        }
    }

    public class RenmeToServiceBehaviorAttribute : Attribute, IServiceBehavior
    {
        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
            try
            {
                foreach (ServiceEndpoint endpoint in serviceDescription.Endpoints)
                {
                    WebHttpBinding webHttpBinding = endpoint.Binding as WebHttpBinding;
                    if (webHttpBinding != null)
                    {
                        // 52428800 is 50 × 1024 × 1024, which lets string content in a message
                        // reach 50 MiB.
                        webHttpBinding.ReaderQuotas.MaxStringContentLength = 52428800;
                        // Int32.MaxValue sets the largest received-message size the property
                        // allows, about 2 GB.
                        webHttpBinding.MaxReceivedMessageSize = Int32.MaxValue;
                    }

                    CustomBinding customBinding = endpoint.Binding as CustomBinding;
                    if (customBinding != null)
                    {
                        // Only the HTTP transport element of a custom binding is changed; the
                        // other elements are left as they are.
                        foreach (BindingElement bindingElement in customBinding.Elements)
                        {
                            HttpTransportBindingElement httpBindingElement = bindingElement as HttpTransportBindingElement;
                            if (httpBindingElement != null)
                            {
                                httpBindingElement.MaxReceivedMessageSize = Int32.MaxValue;
                                // Streamed mode passes the body on as a stream instead of
                                // buffering the whole message first, which pairs with the raised
                                // size limit.
                                httpBindingElement.TransferMode = TransferMode.Streamed;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError(LoggingCategories.Services, "An unknown error occurred: " + ex.Message, ex);
            }
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            try
            {
                // One handler instance is shared by all channel dispatchers; the handler class has
                // no fields.
                var errorHandler = new RenmeToServiceErrorHandler();
                foreach (ChannelDispatcher channelDispatcher in serviceHostBase.ChannelDispatchers)
                {
                    channelDispatcher.ErrorHandlers.Add(errorHandler);
                }

                foreach (var endpoint in serviceDescription.Endpoints)
                {
                    // Clearing every configured behavior and then adding the extended web behavior
                    // gives each endpoint web HTTP dispatch with the JSON error handler, whatever
                    // behaviors it was configured with.
                    endpoint.Behaviors.Clear();
                    endpoint.Behaviors.Add(new RenmeToExtendedWebHttpBehavior());
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError(LoggingCategories.Services, "An unknown error occurred: " + ex.Message, ex);
            }
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }
    }

    public class RenmeToServiceErrorHandler : IErrorHandler
    {
        public bool HandleError(Exception error)
        {
            LoggingService.LogError(LoggingCategories.Services, "An unknown error occurred: " + error.Message, error);
            // Returning true tells WCF the error was handled, so it does not abort the session or
            // instance context.
            return true;
        }

        public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
            try
            {
                // Both fields receive error.Message, so ErrorDetails repeats the message rather
                // than adding a stack trace.
                var errorInfo = new RenmeToServiceErrorInfo()
                {
                    ErrorMessage = error.Message,
                    ErrorDetails = error.Message
                };

                // The action is empty, and the body is the error info serialized with the JSON
                // data contract serializer.
                fault = Message.CreateMessage(version, string.Empty, errorInfo, new DataContractJsonSerializer(typeof(RenmeToServiceErrorInfo)));

                WebBodyFormatMessageProperty formatMessagePropertyJson = new WebBodyFormatMessageProperty(WebContentFormat.Json);
                // This property makes the web encoder write the body as JSON instead of XML.
                fault.Properties.Add("WebBodyFormatMessageProperty", formatMessagePropertyJson);

                HttpResponseMessageProperty httpResponseMessageProperty = new HttpResponseMessageProperty();
                httpResponseMessageProperty.StatusCode = HttpStatusCode.InternalServerError;
                httpResponseMessageProperty.Headers[HttpResponseHeader.ContentType] = "application/json; charset=utf-8";
                fault.Properties.Add(HttpResponseMessageProperty.Name, httpResponseMessageProperty);
            }
            catch (Exception ex)
            {
                // If building the fault throws, both the original error and the new one are
                // logged, and the fault is left unchanged.
                LoggingService.LogError(LoggingCategories.Services, "An unknown error occurred: " + error.Message, error);
                LoggingService.LogError(LoggingCategories.Services, "An unknown error occurred: " + ex.Message, ex);
            }
        }
    }

    [DataContract]
    public class RenmeToServiceErrorInfo
    {
        /// <summary>
        /// With EmitDefaultValue false, ErrorDetails is left out of the JSON when it is null.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string ErrorDetails { get; set; }

        [DataMember]
        public string ErrorMessage { get; set; }
    }
}
