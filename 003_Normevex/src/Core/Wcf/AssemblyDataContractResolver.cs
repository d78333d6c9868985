using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml;

namespace Normevex.Core.Wcf
{
    /// <summary>
    /// Lets the data contract serializer carry any type of the assembly that holds the named type,
    /// beyond the declared known types: such a type is written under its full name, with the
    /// assembly's name as namespace, and read back from that assembly.
    /// </summary>
    public class AssemblyDataContractResolver : DataContractResolver
    {
        private readonly Assembly assembly;

        public AssemblyDataContractResolver(string typeName)
        {
            var type = Type.GetType(typeName)
                       ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(typeName)).FirstOrDefault(t => t != null);
            if (type == null)
            {
                throw new ArgumentException("Type not found: " + typeName, nameof(typeName));
            }

            assembly = type.Assembly;
        }

        public override bool TryResolveType(Type type, Type declaredType, DataContractResolver knownTypeResolver, out XmlDictionaryString typeName, out XmlDictionaryString typeNamespace)
        {
            if (knownTypeResolver.TryResolveType(type, declaredType, null, out typeName, out typeNamespace))
            {
                return true;
            }

            if (type.Assembly != assembly)
            {
                return false;
            }

            var dictionary = new XmlDictionary();
            typeName = dictionary.Add(type.FullName);
            typeNamespace = dictionary.Add(assembly.GetName().Name);
            return true;
        }

        public override Type ResolveName(string typeName, string typeNamespace, Type declaredType, DataContractResolver knownTypeResolver)
        {
            var type = knownTypeResolver.ResolveName(typeName, typeNamespace, declaredType, null);
            if (type == null && typeNamespace == assembly.GetName().Name)
            {
                type = assembly.GetType(typeName);
            }

            return type;
        }
    }
}
