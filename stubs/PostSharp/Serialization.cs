// Stand-in for the aspect framework's portable serialization contracts (PostSharp.Serialization): the
// weaver serializes aspects through these at build time. Argument sets are kept in plain dictionaries.
using System;
using System.Collections.Generic;

namespace PostSharp.Serialization
{
    [AttributeUsage( AttributeTargets.Class | AttributeTargets.Struct, Inherited = false )]
    public sealed class PSerializableAttribute : Attribute { }

    [AttributeUsage( AttributeTargets.Field | AttributeTargets.Property )]
    public sealed class PNonSerializedAttribute : Attribute { }

    [AttributeUsage( AttributeTargets.Class | AttributeTargets.Struct )]
    public sealed class SerializerAttribute : Attribute
    {
        public SerializerAttribute( Type serializerType ) => this.SerializerType = serializerType;

        public Type SerializerType { get; }
    }

    /// <summary>Passed to the deserializing constructor of a serializable type.</summary>
    public sealed class PortableFormatterConstructorContext
    {
    }

    public interface IArgumentsWriter
    {
        void SetValue( string name, object? value, string? scope = null );
    }

    public interface IArgumentsReader
    {
        T GetValue<T>( string name, string? scope = null );

        bool TryGetValue<T>( string name, out T value, string? scope = null );
    }

    /// <summary>Named values, as a serializer writes and reads them.</summary>
    public sealed class ArgumentsDictionary : IArgumentsWriter, IArgumentsReader
    {
        private readonly Dictionary<string, object?> _values = new();

        private static string Key( string name, string? scope ) => scope == null ? name : scope + "::" + name;

        public void SetValue( string name, object? value, string? scope = null ) => this._values[Key( name, scope )] = value;

        public T GetValue<T>( string name, string? scope = null ) => this.TryGetValue<T>( name, out var value, scope ) ? value : default!;

        public bool TryGetValue<T>( string name, out T value, string? scope = null )
        {
            if ( this._values.TryGetValue( Key( name, scope ), out var o ) && o is T t )
            {
                value = t;
                return true;
            }

            value = default!;
            return false;
        }
    }

    public interface ISerializer
    {
        object? CreateInstance( Type type, IArgumentsReader constructorArguments );

        void SerializeObject( object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments );

        void DeserializeFields( object obj, IArgumentsReader initializationArguments );
    }

    public abstract class ReferenceTypeSerializer : ISerializer
    {
        public abstract object? CreateInstance( Type type, IArgumentsReader constructorArguments );

        public abstract void SerializeObject( object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments );

        public abstract void DeserializeFields( object obj, IArgumentsReader initializationArguments );
    }
}

namespace PostSharp.Serialization
{
    /// <summary>Finds the type that a serialized name stands for.</summary>
    public class PortableSerializationBinder
    {
        public virtual Type? BindToType( string typeName, string assemblyName ) => Type.GetType( typeName + ", " + assemblyName, false );
    }

    /// <summary>The aspect framework's portable formatter: only its type binder is used here.</summary>
    public static class PortableFormatter
    {
        public static PortableSerializationBinder DefaultBinder { get; set; } = new();
    }
}
