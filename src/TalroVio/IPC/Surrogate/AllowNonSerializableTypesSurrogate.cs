/*
 * Swaps each RegionEndpoint for a RegionEndpointSurrogate holding only its system name when
 * data-contract serialization writes it, and turns that name back into a RegionEndpoint through
 * RegionEndpoint.GetBySystemName when reading. Other types and objects pass through unchanged. The
 * metadata export and import members throw NotSupportedException.
 */
using Amazon;
using System;
using System.CodeDom;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Runtime.Serialization;

namespace TalroVio.IPC.Surrogate
{
    /// <summary>
    /// Data contract surrogate that sends a RegionEndpoint over the service by its system name.
    /// </summary>
    class AllowNonSerializableTypesSurrogate : IDataContractSurrogate
    {
        public object GetCustomDataToExport(MemberInfo memberInfo, Type dataContractType)
        {
            throw new NotSupportedException();
        }

        public object GetCustomDataToExport(Type clrType, Type dataContractType)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// RegionEndpoint, and any type assignable to it, maps to the surrogate's contract; a type
        /// such as string is returned as is.
        /// </summary>
        public Type GetDataContractType(Type type)
        {
            // For regionendpoint
            if (typeof(RegionEndpoint).IsAssignableFrom(type))
            {
                return typeof(RegionEndpointSurrogate);
            }
            
            // For everything else
            return type;
        }

        public object GetDeserializedObject(object obj, Type targetType)
        {
            if (obj == null)
                return null;

            if (obj is RegionEndpointSurrogate)
            {
                RegionEndpointSurrogate rep = (RegionEndpointSurrogate) obj;
                // Only SystemName crossed the wire, so the endpoint is recovered by looking that
                // name up.
                return RegionEndpoint.GetBySystemName(rep.SystemName);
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
                return null;

            if (obj is RegionEndpoint)
            {
                RegionEndpoint re = (RegionEndpoint) obj;
                // Writes just the system name, so the receiver needs nothing else to rebuild the
                // endpoint.
                return new RegionEndpointSurrogate(re.SystemName);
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
}
