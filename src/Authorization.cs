/*
 * Checks HTTP Basic credentials against the data store's users before an operation runs: a match
 * sets the user's ID as the thread's principal and calls the wrapped invoker, and anything else
 * throws UnauthorizedAccessException, which StatusErrorHandler turns into a 401.
 */
using AutoMate.BPAServer.DataManager.v11;
using AutoMate.Constructs.v11;
using System;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.ServiceModel.Web;
using System.Text;
using System.Threading;

namespace AutoMate.Communications.CredentialBroker.Authorization
{
    //lets the operation run only for a request with the HTTP Basic credentials of a user in the data store
    [AttributeUsage(AttributeTargets.Method)]
    public class AuthorizeAttribute : WrappingInvoker
    {
        public override object Invoke(object instance, object[] inputs, out object[] outputs)
        {
            string header = WebOperationContext.Current.IncomingRequest.Headers[HttpRequestHeader.Authorization];
            // Splits at the first colon only, so "alice:a:b" gives the password "a:b", while text
            // with no colon gives one part and so a 401.
            string[] credentials = header is not null && header.StartsWith("Basic ") ? Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6))).Split(new[] { ':' }, 2) : null;
            // Reloads the data store file on every request.
            UserConstruct user = credentials?.Length != 2 ? null : new BPAServerDataManager().GetAllConstructs(ConstructType.User).OfType<UserConstruct>().FirstOrDefault(x => x.Name == credentials[0] && x.Password == credentials[1]);
            if (user is null)
                throw new UnauthorizedAccessException("unauthorized");
            // The principal carries no roles.
            Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity(user.ID), null);
            return m_Invoker.Invoke(instance, inputs, out outputs);
        }
    }
}
