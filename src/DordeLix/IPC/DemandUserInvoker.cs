/*
 * Restricts WCF operations to callers running as the same Windows user as the service process.
 * When an operation method carries the attribute, WCF calls ApplyDispatchBehavior while it builds
 * the dispatcher. That method records the process user name and wraps the operation's invoker in
 * DemandUserInvoker. From then on, every synchronous call and every asynchronous begin demands a
 * PrincipalPermission for that name before handing the call to the original invoker.
 */
using System;
using System.Security.Permissions;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Channels;
using System.Security.Principal;
using log4net;

namespace DordeLix.IPC
{
    [AttributeUsage(AttributeTargets.Method)]
    public class DemandClientUserIsServiceUserAttribute : Attribute, IOperationBehavior
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof (DemandClientUserIsServiceUserAttribute));

        public void AddBindingParameters(OperationDescription operationDescription,
            BindingParameterCollection bindingParameters)
        {
            //ignoring the method
        }

        public void ApplyClientBehavior(OperationDescription operationDescription, ClientOperation clientOperation)
        {
            //ignoring the method
        }

        public void ApplyDispatchBehavior(OperationDescription operationDescription, DispatchOperation dispatchOperation)
        {
            // The name is read once per operation, when the dispatcher is built. A later change of
            // the process identity does not change the expected user.
            string user = WindowsIdentity.GetCurrent().Name;
            dispatchOperation.Invoker = new DemandUserInvoker(dispatchOperation.Invoker, user);
            LOG.Info("Expecting calls to " + operationDescription.Name + " to only be called by " + user);
        }

        public void Validate(OperationDescription operationDescription)
        {
            //ignoring the method
        }
    }

    public class DemandUserInvoker : IOperationInvoker
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof (DemandUserInvoker));

        /// <summary>
        /// This field is static and public, so clearing it turns the check off for every wrapped
        /// operation in the process at once.
        /// </summary>
        public static bool demandUser = true;

        private readonly IOperationInvoker deleg;
        private readonly PrincipalPermission perm;

        public DemandUserInvoker(IOperationInvoker deleg, string expectedUser)
        {
            this.deleg = deleg;
            // A null role means only the user name is checked. Demand compares that name with the
            // current thread principal and throws SecurityException if they differ; the catch
            // below logs the exception and rethrows it.
            perm = new PrincipalPermission(expectedUser, null);
        }

        public bool IsSynchronous => deleg.IsSynchronous;

        public object[] AllocateInputs()
        {
            return deleg.AllocateInputs();
        }

        public object Invoke(object instance, object[] inputs, out object[] outputs)
        {
            try
            {
                if (demandUser)
                {
                    perm.Demand();
                }
                return deleg.Invoke(instance, inputs, out outputs);
            }
            catch(Exception e)
            {
                LOG.Warn("IPC operation failed", e);
                throw;
            }
        }

        public IAsyncResult InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state)
        {
            try
            {
                if (demandUser)
                {
                    perm.Demand();
                }
                return deleg.InvokeBegin(instance, inputs, callback, state);
            }
            catch (Exception e)
            {
                LOG.Warn("IPC operation failed", e);
                throw;
            }
        }

        /// <summary>
        /// No demand is made here, because the check already ran in InvokeBegin for the same call.
        /// </summary>
        public object InvokeEnd(object instance, out object[] outputs, IAsyncResult result)
        {
            return deleg.InvokeEnd(instance, out outputs, result);
        }
    }
}
