// Stand-in for the serialization helpers of Maps.Common.Utils: DataContract XML to and from a stream, and
// reading the members of an older file that the current contract no longer names.
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;

namespace Maps.Common.Utils
{
    public static class DataContractSerializer
    {
        /// <summary>Writes <paramref name="graph"/> as DataContract XML, under the name of its runtime type.</summary>
        public static void Serialize(Stream stream, object graph)
        {
            new System.Runtime.Serialization.DataContractSerializer(graph.GetType()).WriteObject(stream, graph);
        }

        public static T Deserialize<T>(Stream stream)
        {
            return (T)new System.Runtime.Serialization.DataContractSerializer(typeof(T)).ReadObject(stream);
        }
    }

    public static class ExtensionDataObjectExtensions
    {
        private const BindingFlags Instance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// The value of the member <paramref name="name"/> that was read from a file but is not part of the
        /// contract any more (a string for a simple element), or null when there is none.
        /// </summary>
        public static object GetMemberValue(this ExtensionDataObject extensionData, string name)
        {
            var members = extensionData.GetType().GetProperty("Members", Instance)?.GetValue(extensionData) as IEnumerable;
            if (members == null)
                return null;
            foreach (var member in members)
            {
                if ((string)member.GetType().GetProperty("Name", Instance).GetValue(member) == name)
                {
                    var node = member.GetType().GetProperty("Value", Instance).GetValue(member);
                    return node?.GetType().GetProperty("Value", Instance)?.GetValue(node);
                }
            }
            return null;
        }
    }
}
