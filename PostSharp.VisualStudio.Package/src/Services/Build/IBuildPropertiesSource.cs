using System.Collections.Generic;

namespace PostSharp.VisualStudio.Package.Services.Build
{
    /// <summary>
    /// Gives global properties for the builds started from the IDE.
    /// </summary>
    public interface IBuildPropertiesSource
    {
        IReadOnlyDictionary<string, string> GetProperties();
    }
}
