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
    /// One part (page) of a wizard.
    /// </summary>
    public interface IWizardPart
    {
    }

    /// <summary>
    /// The wizard as seen by its processes and parts.
    /// </summary>
    public interface IWizardController
    {
        bool MoveNext();

        void Close( bool result );
    }
}
