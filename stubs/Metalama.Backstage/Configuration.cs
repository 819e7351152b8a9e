// Small working replacement of the second framework's backstage configuration
// (Metalama.Backstage.Configuration), written from its callers: configuration files are records kept for
// the life of the process, one per type; an update replaces the record and raises the change event.
using System;
using System.Collections.Generic;

namespace Metalama.Backstage.Configuration
{
    /// <summary>Base of the configuration records.</summary>
    public abstract record ConfigurationFile;

    public interface IConfigurationManager
    {
        event Action<ConfigurationFile>? ConfigurationFileChanged;

        T Get<T>() where T : ConfigurationFile, new();

        void Update<T>( Func<T, T> update ) where T : ConfigurationFile, new();

        /// <summary>Updates the record only when <paramref name="condition"/> holds for it; returns whether it did.</summary>
        bool UpdateIf<T>( Func<T, bool> condition, Func<T, T> update ) where T : ConfigurationFile, new();
    }

    /// <summary>Which IDE extensions of the second framework are installed.</summary>
    public record IdeExtensionsStatusConfiguration : ConfigurationFile
    {
        public bool IsVisualStudioExtensionInstalled { get; init; }
    }

    internal sealed class ConfigurationManager : IConfigurationManager
    {
        private readonly Dictionary<Type, ConfigurationFile> _files = new();

        public ConfigurationManager( string directory ) => this.Directory = directory;

        public string Directory { get; }

        public event Action<ConfigurationFile>? ConfigurationFileChanged;

        public T Get<T>() where T : ConfigurationFile, new()
        {
            lock ( this._files )
            {
                return this._files.TryGetValue( typeof(T), out var file ) ? (T) file : new T();
            }
        }

        public void Update<T>( Func<T, T> update ) where T : ConfigurationFile, new() => this.UpdateIf( _ => true, update );

        public bool UpdateIf<T>( Func<T, bool> condition, Func<T, T> update ) where T : ConfigurationFile, new()
        {
            T newFile;

            lock ( this._files )
            {
                var oldFile = this._files.TryGetValue( typeof(T), out var file ) ? (T) file : new T();
                if ( !condition( oldFile ) )
                {
                    return false;
                }

                newFile = update( oldFile );

                if ( Equals( oldFile, newFile ) )
                {
                    return false;
                }

                this._files[typeof(T)] = newFile;
            }

            this.ConfigurationFileChanged?.Invoke( newFile );

            return true;
        }
    }
}

namespace System.Runtime.CompilerServices
{
    internal static class IsExternalInit
    {
    }
}
