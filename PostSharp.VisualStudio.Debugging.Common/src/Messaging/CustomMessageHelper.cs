/*
 * Turns a value into a debugger custom message by binary-serializing it into Parameter1, and reads
 * such a message back into a typed value. Reading installs a binder that limits which assemblies'
 * types the formatter may resolve, while writing uses no binder. The reader must ask for the same
 * T that was written, because the result is cast to it.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.DefaultPort;

namespace PostSharp.VisualStudio.Debugging.Common.Messaging
{
    public static class CustomMessageHelper
    {
        private class CustomSerializationBinder : SerializationBinder
        {
            private static readonly string _thisAssemblyName =
                typeof( CustomMessageHelper ).Assembly.FullName;
            
            public static readonly CustomSerializationBinder Instance = new CustomSerializationBinder();

            private CustomSerializationBinder()
            {}

            /// <summary>
            /// Only types from this assembly and from the core library are resolved; any other
            /// assembly name or an unknown type name of this assembly is rejected with an exception.
            /// </summary>
            public override Type BindToType( string assemblyName, string typeName )
            {
                if( assemblyName.StartsWith( _thisAssemblyName ) )
                {
                    return typeof( CustomMessageHelper ).Assembly.GetType( typeName, true );
                }
                else if( assemblyName == typeof( object ).Assembly.FullName )
                {
                    // Core types such as Guid are left to the formatter.
                    return null;
                }
                else
                {
                    throw new SerializationException( "Type not allowed: " + typeName + ", " + assemblyName );
                }
            }
        }
        
        /// <summary>
        /// The serialized bytes of parameter go into Parameter1 as a byte array taken from the
        /// stream, and the second parameter slot is passed as null.
        /// </summary>
        public static DkmCustomMessage CreateSerializedMessage<T>( DkmTransportConnection connection,
                                                                   DkmProcess process, Guid sourceId, int messageCode,
                                                                   T parameter )
        {
            IFormatter formatter = new BinaryFormatter();

            using( var stream = new MemoryStream() )
            {
                formatter.Serialize( stream, parameter );
                return DkmCustomMessage.Create( connection, process, sourceId, messageCode, stream.ToArray(), null );
            }
        }

        public static T DeserializeParameter<T>( this DkmCustomMessage message )
        {
            // A null message or a null Parameter1 gives default(T), for example null for a class
            // or 0 for int, rather than an exception.
            if( message?.Parameter1 == null )
            {
                return default(T);
            }

            // Parameter1 must hold a byte array, such as the one written by
            // CreateSerializedMessage; any other type fails this cast.
            return Deserialize<T>( (byte[])message.Parameter1 );
        }

        private static T Deserialize<T>( byte[] message )
        {
            IFormatter formatter = new BinaryFormatter();
            formatter.Binder = CustomSerializationBinder.Instance;

            using( var stream = new MemoryStream( message ) )
            {
                // The object read from the stream is cast to T, so a stored value of another type
                // throws InvalidCastException.
                return (T) formatter.Deserialize( stream );
            }
        }
    }
}
