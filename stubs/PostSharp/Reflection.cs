// Stand-in for the aspect framework's reflection helpers (PostSharp.Reflection), doing the plain work
// with .NET reflection over the loaded assemblies.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace PostSharp.Reflection
{
    /// <summary>The visibility that a member must have.</summary>
    public enum MemberVisibility
    {
        Public,
        NonPublic
    }

    /// <summary>A field or a property, seen as one kind of location.</summary>
    public sealed class LocationInfo
    {
        /// <summary>
        /// Holds only a property or a field, unlike PostSharp's LocationInfo, which can also stand
        /// for a parameter; Member assumes one of the two is set.
        /// </summary>
        public LocationInfo( PropertyInfo property ) => this.PropertyInfo = property;

        public LocationInfo( FieldInfo field ) => this.FieldInfo = field;

        public PropertyInfo? PropertyInfo { get; }

        public FieldInfo? FieldInfo { get; }

        private MemberInfo Member => (MemberInfo?) this.PropertyInfo ?? this.FieldInfo!;

        public string Name => this.Member.Name;

        public Type? DeclaringType => this.Member.DeclaringType;

        public MemberInfo MemberInfo => this.Member;

        public Type LocationType => this.PropertyInfo?.PropertyType ?? this.FieldInfo!.FieldType;

        public object? GetValue( object? instance ) => this.PropertyInfo != null ? this.PropertyInfo.GetValue( instance ) : this.FieldInfo!.GetValue( instance );

        public void SetValue( object? instance, object? value )
        {
            if ( this.PropertyInfo != null )
            {
                this.PropertyInfo.SetValue( instance, value );
            }
            else
            {
                this.FieldInfo!.SetValue( instance, value );
            }
        }

        public override string ToString() => $"{this.DeclaringType}.{this.Name}";
    }

    /// <summary>Identifies a declaration in woven code.</summary>
    public readonly struct DeclarationIdentifier
    {
        public DeclarationIdentifier( long value ) => this.Value = value;

        public long Value { get; }
    }

    public static class ReflectionHelper
    {
        /// <summary>The property whose accessors are given.</summary>
        public static LocationInfo GetLocation( Type type, MethodInfo? getter, MethodInfo? setter )
            => new( type.GetProperties( BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static )
                        .Single( p => p.GetGetMethod( true ) == getter && p.GetSetMethod( true ) == setter ) );
    }

    /// <summary>How to build an object: its type and constructor arguments, and named values.</summary>
    public sealed class ObjectConstruction
    {
        public ObjectConstruction( Type type, params object?[] constructorArguments )
        {
            this.Type = type;
            this.ConstructorArguments = constructorArguments;
        }

        public Type Type { get; }

        public object?[] ConstructorArguments { get; }

        public IDictionary<string, object?> NamedArguments { get; } = new Dictionary<string, object?>();

        public object CreateInstance()
        {
            var instance = Activator.CreateInstance( this.Type, this.ConstructorArguments )!;

            foreach ( var pair in this.NamedArguments )
            {
                var member = this.Type.GetMember( pair.Key ).Single();

                if ( member is PropertyInfo p )
                {
                    p.SetValue( instance, pair.Value );
                }
                else
                {
                    ( (FieldInfo) member ).SetValue( instance, pair.Value );
                }
            }

            return instance;
        }
    }

    /// <summary>A custom attribute found on a target.</summary>
    public sealed class CustomAttributeInstance
    {
        public CustomAttributeInstance( object target, Attribute attribute )
        {
            this.Target = target;
            this.Attribute = attribute;
        }

        public object Target { get; }

        public Attribute Attribute { get; }
    }

    /// <summary>Finds custom attributes across the assemblies loaded in this application domain.</summary>
    public static class ReflectionSearch
    {
        private const BindingFlags _all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;

        public static bool HasCustomAttribute( MemberInfo member, Type attributeType, bool inherit ) => member.IsDefined( attributeType, inherit );

        public static IEnumerable<CustomAttributeInstance> GetCustomAttributesOfType( Type attributeType )
        {
            // Only assemblies already loaded, and not dynamic, are searched, so the result depends
            // on what is loaded when this runs; PostSharp answers from data recorded at build
            // time.
            foreach ( var assembly in AppDomain.CurrentDomain.GetAssemblies().Where( a => !a.IsDynamic ) )
            {
                Type[] types;

                try
                {
                    types = assembly.GetTypes();
                }
                catch ( ReflectionTypeLoadException e )
                {
                    types = e.Types.Where( t => t != null ).ToArray()!;
                }

                foreach ( var type in types )
                {
                    foreach ( var member in new MemberInfo[] { type }.Concat( SafeMembers( type ) ) )
                    {
                        foreach ( var attribute in SafeAttributes( member, attributeType ) )
                        {
                            yield return new CustomAttributeInstance( member, attribute );
                        }

                        if ( member is MethodBase method )
                        {
                            foreach ( var parameter in method.GetParameters() )
                            {
                                foreach ( Attribute attribute in parameter.GetCustomAttributes( attributeType, false ) )
                                {
                                    yield return new CustomAttributeInstance( parameter, attribute );
                                }
                            }
                        }
                    }
                }
            }
        }

        private static MemberInfo[] SafeMembers( Type type )
        {
            try
            {
                return type.GetMembers( _all );
            }
            catch ( Exception e ) when ( e is TypeLoadException or System.IO.FileNotFoundException )
            {
                return Array.Empty<MemberInfo>();
            }
        }

        private static IEnumerable<Attribute> SafeAttributes( MemberInfo member, Type attributeType )
        {
            try
            {
                return member.GetCustomAttributes( attributeType, false ).Cast<Attribute>().ToList();
            }
            catch ( Exception e ) when ( e is TypeLoadException or System.IO.FileNotFoundException or CustomAttributeFormatException )
            {
                return Array.Empty<Attribute>();
            }
        }
    }
}
