using System;
using System.Security.Principal;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.Security.Permissions;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using log4net;

namespace DordeLix.IPC
{
    /// <summary>
    /// Non-customizable proxy object that is inserted by the Dispatch infastructure 
    /// within a WCF service for function invocations.
    /// </summary>
    public class DemandUserInvoker : IOperationInvoker
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(DemandUserInvoker));

        /// <summary>
        /// This is the wrapped invoker that runs the real operation; every member except the demand
        /// passes straight to it.
        /// </summary>
        private readonly IOperationInvoker deleg;
        private readonly PrincipalPermission perm;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="deleg">A delegation object - used to call the actual service being invoked</param>
        /// <param name="expectedUser"></param>
        public DemandUserInvoker(IOperationInvoker deleg, string expectedUser)
        {
            this.deleg = deleg;
            // A null role means only the identity is checked. Demand succeeds only when the
            // current principal is authenticated with exactly this name.
            this.perm = new PrincipalPermission(expectedUser, null);
        }

        /// <summary>
        /// Pass through call to delegate
        /// </summary>
        public bool IsSynchronous
        {
            get
            {
                return this.deleg.IsSynchronous;
            }
        }

        /// <summary>
        /// Pass through call to delegate
        /// </summary>
        public object[] AllocateInputs()
        {
            return this.deleg.AllocateInputs();
        }

        /// <summary>
        /// Adds a security check to verify the user executing the call against the expected user. 
        /// If the caller is not the expected user, the demand fails, the failure is logged and rethrown.
        /// </summary>
        /// <param name="instance"></param>
        /// <param name="inputs"></param>
        /// <param name="outputs"></param>
        /// <returns></returns>
        public object Invoke(object instance, Object[] inputs, out Object[] outputs)
        {
            try
            {
                // The demand runs before the operation, so a caller that fails the check never
                // reaches the service code. Demand throws SecurityException on a mismatch.
                this.perm.Demand();

                return this.deleg.Invoke(instance, inputs, out outputs);
                
            }
            catch (Exception e)
            {
                // Logs both demand failures and exceptions from the operation itself, then
                // rethrows the original exception unchanged.
                LOG.Warn("IPC operation failed", e);
                throw;
            }
        }

        /// <summary>
        /// Adds the same security check before beginning an asynchronous invocation.
        /// </summary>
        /// <param name="instance"></param>
        /// <param name="inputs"></param>
        /// <param name="callback"></param>
        /// <param name="state"></param>
        /// <returns></returns>
        public IAsyncResult InvokeBegin(object instance, Object[] inputs, AsyncCallback callback, object state)
        {
            try
            {
                this.perm.Demand();
                return deleg.InvokeBegin(instance, inputs, callback, state);
            }
            catch (Exception e)
            {
                LOG.Warn("IPC operation failed", e);
                throw;
            }
        }

        /// <summary>
        /// No demand here; the check already ran in InvokeBegin for the call being completed.
        /// </summary>
        public object InvokeEnd(object instance, out Object[] outputs, IAsyncResult result)
        {
            return this.deleg.InvokeEnd(instance, out outputs, result);
        }
    }
}
