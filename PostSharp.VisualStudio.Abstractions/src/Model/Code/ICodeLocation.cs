namespace PostSharp.VisualStudio.Abstractions.Model.Code
{
    /// <summary>
    /// A place in code that can be shown and navigated to: a declaration or a file location.
    /// </summary>
    public interface ICodeLocation
    {
    }

    /// <summary>
    /// A named declaration.
    /// </summary>
    public interface IDeclaration
    {
        string Name { get; }

        string FullName { get; }

        DeclarationKind Kind { get; }
    }

    /// <summary>
    /// A position in a source file; line and column as the build reports them.
    /// </summary>
    public sealed class FileLocation : ICodeLocation
    {
        public FileLocation( string file, int line, int column )
        {
            this.File = file;
            this.Line = line;
            this.Column = column;
        }

        public string File { get; }

        public int Line { get; }

        public int Column { get; }

        public override string ToString() => $"{this.File}({this.Line},{this.Column})";
    }
}
