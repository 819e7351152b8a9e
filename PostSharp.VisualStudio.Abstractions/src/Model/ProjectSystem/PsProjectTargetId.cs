using PostSharp.Patterns.Contracts;
using System;

namespace PostSharp.VisualStudio.Abstractions.Model.ProjectSystem
{
    /// <summary>
    /// A value object that extends <see cref="PsProjectId"/> to also identify
    /// a target framework within a multi-targeting project. Distinct
    /// targets of the same project share the same <see cref="PsProjectId"/>
    /// but yield distinct <see cref="PsProjectTargetId"/> values.
    /// <para>
    /// The target framework is normalized to lowercase; it is otherwise stored verbatim.
    /// A null target framework is only equal to another null target framework
    /// with the same <see cref="PsProjectId"/>. A value wrapping a null
    /// <see cref="PsProjectId"/> is the null form (<see cref="IsNull"/> is true).
    /// </para>
    /// </summary>
    public readonly struct PsProjectTargetId : IEquatable<PsProjectTargetId>
    {
        private readonly PsProjectId _projectId;
        private readonly string? _targetFramework;

        public PsProjectTargetId([Required] PsProjectId projectId, string? targetFramework = null)
        {
            this._projectId = projectId;
            // Lowercased with the invariant culture, so "NET472" and "net472" compare and hash the
            // same. A null target framework stays null.
            this._targetFramework = targetFramework?.ToLowerInvariant();
        }

        /// <summary>
        /// True when the wrapped <see cref="PsProjectId"/> is null.
        /// </summary>
        public bool IsNull => this._projectId.IsNull;

        public override string ToString()
        {
            if (this._projectId.IsNull)
                return "null";

            // Format is the project id, then "#" and the framework when one is set, for example
            // "<project>#net472".
            return this._projectId.ToString()
                   + (this._targetFramework == null ? "" : "#" + this._targetFramework);
        }

        public bool Equals(PsProjectTargetId other)
        {
            return this._projectId == other._projectId
                   && string.Equals(this._targetFramework, other._targetFramework);
        }

        public override bool Equals(object? obj)
        {
            // A null object equals only the null form, so comparing a boxed value with null agrees
            // with IsNull.
            if (obj == null)
                return IsNull;

            if (obj is PsProjectTargetId other)
            {
                return this.Equals(other);
            }

            return false;
        }

        public override int GetHashCode()
        {
            // The null form hashes to 0 whatever its target framework.
            if (this._projectId.IsNull)
                return 0;

            // With no target framework the hash is the project id's own hash.
            if (this._targetFramework == null)
                return this._projectId.GetHashCode();

            return HashCode.Combine(this._projectId.GetHashCode(), this._targetFramework.GetHashCode());
        }

        public static bool operator ==(PsProjectTargetId left, PsProjectTargetId right) => left.Equals(right);

        public static bool operator !=(PsProjectTargetId left, PsProjectTargetId right) => !left.Equals(right);
    }
}
