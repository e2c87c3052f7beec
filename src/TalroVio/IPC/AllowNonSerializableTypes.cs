/*
 * Lets RegionEndpoint values pass through WCF data-contract serialization by replacing them with a
 * small data contract that carries only the region's system name. The contract-behavior attribute
 * installs the surrogate on each operation's DataContractSerializer behavior, on both the client
 * side and the service side. The surrogate swaps a RegionEndpoint for a RegionEndpointSurrogate
 * when sending and looks the endpoint up again by name when receiving.
 */
using System;
using System.CodeDom;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using Amazon;
using log4net;

namespace TalroVio.IPC
{
    public class AllowNonSerializableTypesAttribute : Attribute, IContractBehavior
    {
        public void Validate(ContractDescription contractDescription, ServiceEndpoint endpoint) { }

        public void ApplyDispatchBehavior(
            ContractDescription contractDescription,
            ServiceEndpoint endpoint,
            DispatchRuntime dispatchRuntime)
        {
            foreach (OperationDescription description in contractDescription.Operations)
            {
                ApplyDataContractSurrogate(description);
            }
        }

        public void ApplyClientBehavior(
            ContractDescription contractDescription, 
            ServiceEndpoint endpoint,
            ClientRuntime clientRuntime)
        {
            foreach (OperationDescription description in contractDescription.Operations)
            {
                ApplyDataContractSurrogate(description);
            }
        }

        private static void ApplyDataContractSurrogate(OperationDescription description)
        {
            DataContractSerializerOperationBehavior op = description.Behaviors.Find<DataContractSerializerOperationBehavior>();
            // A surrogate already set on an operation is left in place, so this attribute never
            // replaces one configured elsewhere. Operations without a
            // DataContractSerializerOperationBehavior are skipped.
            if (op != null && op.DataContractSurrogate == null)
            {
                op.DataContractSurrogate = new Surrogate.AllowNonSerializableTypesSurrogate();
            }
        }

        public void AddBindingParameters(
            ContractDescription contractDescription,
            ServiceEndpoint endpoint,
            BindingParameterCollection bindingParameters)
        {
            // ignore
        }
    }
}

namespace TalroVio.IPC.Surrogate
{
    internal class AllowNonSerializableTypesSurrogate : IDataContractSurrogate
    {
        public object GetCustomDataToExport(MemberInfo memberInfo, Type dataContractType)
        {
            // Every export and import hook throws NotSupportedException. The surrogate therefore
            // covers runtime serialization only, not metadata export or code generation.
            throw new NotSupportedException();
        }

        public object GetCustomDataToExport(Type clrType, Type dataContractType)
        {
            throw new NotSupportedException();
        }

        public Type GetDataContractType(Type type)
        {
            // IsAssignableFrom means subclasses of RegionEndpoint are also mapped to the surrogate
            // contract type.
            if (typeof(RegionEndpoint).IsAssignableFrom(type))
            {
                return typeof(RegionEndpointSurrogate);
            }

            return type;
        }

        public object GetDeserializedObject(object obj, Type targetType)
        {
            if (obj == null)
            {
                return null;
            }
            if (obj is RegionEndpointSurrogate)
            {
                // A round trip works like this: an endpoint whose SystemName is "us-east-1" is
                // sent as a surrogate holding "us-east-1" and is rebuilt here with
                // RegionEndpoint.GetBySystemName("us-east-1").
                return RegionEndpoint.GetBySystemName(((RegionEndpointSurrogate)obj).SystemName);
            }

            return obj;
        }

        public void GetKnownCustomDataTypes(Collection<Type> customDataTypes)
        {
            throw new NotSupportedException();
        }

        public object GetObjectToSerialize(object obj, Type targetType)
        {
            if (obj == null)
            {
                return null;
            }

            if (obj is RegionEndpoint)
            {
                return new RegionEndpointSurrogate(((RegionEndpoint)obj).SystemName);
            }

            return obj;
        }

        public Type GetReferencedTypeOnImport(string typeName, string typeNamespace, object customData)
        {
            throw new NotSupportedException();
        }

        public CodeTypeDeclaration ProcessImportedType(CodeTypeDeclaration typeDeclaration, CodeCompileUnit compileUnit)
        {
            throw new NotSupportedException();
        }
    }

    [DataContract]
    public class RegionEndpointSurrogate
    {
        /// <summary>
        /// SystemName is the only member sent; nothing else about the endpoint is kept.
        /// </summary>
        [DataMember]
        public readonly string SystemName;

        public RegionEndpointSurrogate(string systemName)
        {
            SystemName = systemName;
        }
    }
}
