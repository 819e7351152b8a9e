/*
 * Pairs a command-group GUID with a numeric command ID as an immutable value.
 */
using System;

namespace PostSharp.VisualStudio.Abstractions.View
{
    public readonly struct CommandId
    {
        public Guid Guid { get; }

        public uint Id { get; }

        public CommandId( Guid guid, uint id )
        {
            this.Guid = guid;
            this.Id = id;
        }
    }
}
