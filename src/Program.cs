/*
 * Hosts the credential broker as a REST service. Open builds a WebServiceHost around one
 * CredentialBroker object and rewrites each operation's reply type from Task<T> to T. It wraps
 * each operation's invoker in TaskResultInvoker, then opens the host and adds StatusErrorHandler
 * to every dispatcher. WrappingInvoker is the base through which invokers and attribute behaviors
 * put their own Invoke in front of the operation's. Errors thrown there reach the handler inside
 * TargetInvocationException and leave as a 401 or 400 carrying the message.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.Threading;
using System.Threading.Tasks;

namespace AutoMate.Communications.CredentialBroker
{
    [ServiceContract]
    public interface ICredentialBroker
    {
        [OperationContract]
        [WebGet(UriTemplate = "/ping", ResponseFormat = WebMessageFormat.Json)]
        Task<Response<object>> PingAsync();

        [OperationContract]
        [WebGet(UriTemplate = "/Credentials/GetAllKeysByUser?user={user}", ResponseFormat = WebMessageFormat.Json)]
        Task<Response<KeyInfo>> GetAllKeysAsync(string user);

        [OperationContract]
        [WebGet(UriTemplate = "/Credentials/{key}/GetPassword", ResponseFormat = WebMessageFormat.Json)]
        Task<Response<object>> GetPasswordAsync(string key);
    }

    public enum CredentialRequestStatus
    {
        OK,
        Warning,
        Error
    }

    /// <summary>
    /// Every operation replies with this shape: Data, a Result of OK, Warning or Error, and Info
    /// text.
    /// </summary>
    public class Response<T>
    {
        public T Data { get; set; }
        public CredentialRequestStatus Result { get; set; }
        public string Info { get; set; }
    }

    public class KeyInfo
    {
        public List<CredentialConnectionKeyInfo> KeyInfos { get; set; }
    }

    public class CredentialConnectionKeyInfo
    {
        public string CCName { get; set; }
        public string Comment { get; set; }
        public string Type { get; set; }
        public List<string> Objects { get; set; }
    }

    public static class Program
    {
        public static void Main()
        {
            WebServiceHost host = Open(ConfigurationManager.AppSettings["BaseAddress"]);
            Console.WriteLine($"Credential broker listening at {host.BaseAddresses[0]}");
            // Keeps the process alive; the host serves requests on its own threads.
            Thread.Sleep(Timeout.Infinite);
        }

        public static WebServiceHost Open(string baseAddress)
        {
            // Passing an instance makes one CredentialBroker serve every request.
            WebServiceHost host = new WebServiceHost(new CredentialBroker(), new Uri(baseAddress));
            // Empty relative address: the endpoint sits at the base address itself.
            ServiceEndpoint endpoint = host.AddServiceEndpoint(typeof(ICredentialBroker), new WebHttpBinding(), "");
            //Mono serializes the Task an operation returns: reply with the Task's result instead
            foreach (OperationDescription operation in endpoint.Contract.Operations)
            {
                // Messages[1] is the reply; its Task<Response<KeyInfo>> becomes Response<KeyInfo>,
                // which needs every operation to return a generic Task.
                MessagePartDescription returnValue = operation.Messages[1].Body.ReturnValue;
                returnValue.Type = returnValue.Type.GetGenericArguments()[0];
                operation.Behaviors.Add(new TaskResultInvoker());
            }
            host.Open();
            //added after Open, since WebHttpBehavior's own handler overrides one added before
            foreach (ChannelDispatcher dispatcher in host.ChannelDispatchers)
                dispatcher.ErrorHandlers.Add(new StatusErrorHandler());
            return host;
        }
    }

    //an operation behavior that wraps the operation's invoker in its own Invoke
    public abstract class WrappingInvoker : Attribute, IOperationBehavior, IOperationInvoker
    {
        /// <summary>
        /// The invoker this one wraps, set when the behavior is applied; null before that.
        /// </summary>
        protected IOperationInvoker m_Invoker;

        public void ApplyDispatchBehavior(OperationDescription operationDescription, DispatchOperation dispatchOperation)
        {
            // Keeps the current invoker and puts this one in its place, so a behavior applied
            // later wraps earlier ones and its Invoke runs first.
            m_Invoker = dispatchOperation.Invoker;
            dispatchOperation.Invoker = this;
        }

        public abstract object Invoke(object instance, object[] inputs, out object[] outputs);

        public object[] AllocateInputs()
        {
            return m_Invoker.AllocateInputs();
        }

        /// <summary>
        /// Only the synchronous path is offered; IsSynchronous being true keeps the dispatcher on
        /// Invoke.
        /// </summary>
        public IAsyncResult InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state)
        {
            throw new NotSupportedException();
        }

        public object InvokeEnd(object instance, out object[] outputs, IAsyncResult result)
        {
            throw new NotSupportedException();
        }

        public bool IsSynchronous => true;

        /// <summary>
        /// No binding parameters, client behavior or validation is needed.
        /// </summary>
        public void AddBindingParameters(OperationDescription operationDescription, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(OperationDescription operationDescription, ClientOperation clientOperation)
        {
        }

        public void Validate(OperationDescription operationDescription)
        {
        }
    }

    //waits for the operation's Task; Mono hands the error handlers only a TargetInvocationException
    public class TaskResultInvoker : WrappingInvoker
    {
        public override object Invoke(object instance, object[] inputs, out object[] outputs)
        {
            try
            {
                // The wrapped invoker returns the operation's Task as an object.
                Task task = (Task)m_Invoker.Invoke(instance, inputs, out outputs);
                // Blocks the request thread until the operation ends; a fault surfaces as
                // AggregateException.
                task.Wait();
                // Read by reflection since T differs per operation.
                return task.GetType().GetProperty("Result").GetValue(task);
            }
            catch (Exception Ex)
            {
                // Unwraps one level, so AggregateException(UnauthorizedAccessException) becomes
                // TargetInvocationException(UnauthorizedAccessException), which the handler
                // unwraps again to give a 401.
                throw new TargetInvocationException(Ex is AggregateException || Ex is TargetInvocationException ? Ex.InnerException : Ex);
            }
        }
    }

    //replies 401 to a failed authorization and 400 to any other error, with the error's message
    public class StatusErrorHandler : IErrorHandler
    {
        public bool HandleError(Exception error)
        {
            // Marks every error as handled.
            return true;
        }

        public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
            Exception cause = error is TargetInvocationException ? error.InnerException : error;
            // The reply body is the cause's message alone, with an empty action.
            fault = Message.CreateMessage(version, "", cause.Message);
            fault.Properties[HttpResponseMessageProperty.Name] = new HttpResponseMessageProperty
            {
                StatusCode = cause is UnauthorizedAccessException ? HttpStatusCode.Unauthorized : HttpStatusCode.BadRequest
            };
        }
    }
}
