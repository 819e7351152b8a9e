using System.Collections.Generic;
using System.Threading.Tasks;

namespace PostSharp.Settings.Wizard
{
    /// <summary>
    /// A process that a wizard runs: it gives the parts (pages) to show.
    /// </summary>
    public interface IWizardProcess
    {
        Task<IWizardPart[]> GetPartsAsync( IWizardController controller );
    }

    /// <summary>
    /// A part of a wizard: a page, or a sequence of parts.
    /// </summary>
    public interface IWizardPart
    {
    }

    /// <summary>
    /// The parts of a process, shown one after the other.
    /// </summary>
    public sealed class WizardPartSequence : IWizardPart
    {
        public WizardPartSequence( IReadOnlyList<IWizardPart> parts ) => this.Parts = parts;

        public IReadOnlyList<IWizardPart> Parts { get; }
    }

    public static class WizardProcessExtensions
    {
        /// <summary>Gives the parts of the process as one part.</summary>
        public static async Task<IWizardPart> ToWizardPartAsync( this IWizardProcess process, IWizardController controller )
            => new WizardPartSequence( await process.GetPartsAsync( controller ) );

        /// <summary>Replaces the pages after the current one by the given parts.</summary>
        public static Task BranchAsync( this IWizardController controller, IWizardPart[] parts )
            => controller.BranchAsync( new WizardPartSequence( parts ) );
    }

    /// <summary>
    /// The wizard as seen by its processes and parts.
    /// </summary>
    public interface IWizardController
    {
        /// <summary>Shows the next page; closes the wizard after the last one.</summary>
        bool MoveNext();

        /// <summary>Replaces the pages after the current one by the given part, and shows its first page.</summary>
        Task BranchAsync( IWizardPart part );

        void Close( bool result );
    }
}
