/*
 * Turns objects into bytes with BinaryFormatter and back, limiting deserialization to the types
 * reachable from the requested type. Serialize writes the whole object graph to a memory stream
 * and returns its bytes. Deserialize reads one graph from the given bytes and casts it to TData.
 * For each call it builds a binder from typeof(TData), and that binder decides which stored type
 * names may be resolved. FileDocumentStore uses this class as its default serializer for typed
 * Save and Load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace DocumentStore
{
    internal class BinarySerializer : IDataSerializer
    {
        public byte[] Serialize(object data)
        {
            using (var ms = new MemoryStream())
            {
                var formatter = new BinaryFormatter();
                formatter.Serialize(ms, data);
                // ToArray returns only the bytes written, not the stream's spare capacity.
                return ms.ToArray();
            }
        }

        public TData Deserialize<TData>(byte[] serializedData)
        {
            using (var ms = new MemoryStream(serializedData))
            {
                ms.Position = 0;
                // Only the types that make up TData are bound, so a stored document cannot bring
                // in types of its own.
                var formatter = new BinaryFormatter { Binder = new ExpectedTypesBinder(typeof(TData)) };
                // The binder also admits field types, so a graph whose root is one of those types
                // rather than TData binds but then fails this cast with InvalidCastException.
                return (TData)formatter.Deserialize(ms);
            }
        }

        /// <summary>
        /// Binds the expected type, its generic arguments, array element types and the declared
        /// types of its serialized fields, and of theirs in turn; any other type is refused.
        /// </summary>
        private class ExpectedTypesBinder : SerializationBinder
        {
            /// <summary>
            /// Holds every type collected so far and doubles as the visited set, so a type that
            /// refers to itself ends the walk.
            /// </summary>
            private readonly HashSet<Type> expectedTypes = new HashSet<Type>();

            public ExpectedTypesBinder(Type expectedType)
            {
                Add(expectedType);
            }

            private void Add(Type type)
            {
                // A false result from HashSet.Add means the type was seen already, which stops
                // cycles such as a node type with a field of its own type. Open generic parameters
                // cannot be named in a stream, so they are skipped.
                if (type == null || type.IsGenericParameter || !expectedTypes.Add(type))
                    return;

                // GetElementType is null for anything but arrays, pointers and by-ref types; the
                // null check at the top absorbs that.
                Add(type.GetElementType());
                foreach (var argument in type.IsGenericType ? type.GetGenericArguments() : Type.EmptyTypes)
                    Add(argument);
                // Walks up the base types while they are serializable. DeclaredOnly reads each
                // level's own fields, private ones included, exactly once. Fields marked
                // NonSerialized are skipped because the formatter never writes them. Only declared
                // field types are added, so a field declared as object or as a base type admits
                // just that type and not a stored subtype.
                for (var declaring = type; declaring != null && declaring.IsSerializable; declaring = declaring.BaseType)
                    foreach (var field in declaring.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!field.IsNotSerialized)
                            Add(field.FieldType);
            }

            public override Type BindToType(string assemblyName, string typeName)
            {
                var assembly = new AssemblyName(assemblyName).Name;
                // A match needs both the full type name and the simple assembly name. Any type
                // outside the collected set is refused by the throw below.
                var type = expectedTypes.FirstOrDefault(t => t.FullName == typeName && t.Assembly.GetName().Name == assembly);
                if (type == null)
                    throw new SerializationException($"Type [{typeName}, {assemblyName}] is not part of the expected document.");
                return type;
            }
        }
    }
}
