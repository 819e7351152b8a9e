using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace PostSharp.Settings.Wizard
{
    /// <summary>
    /// Control that runs wizard processes: it asks each process for its parts and shows them one after the other.
    /// </summary>
    public class Wizard : UserControl, IWizardController
    {
        private readonly List<IWizardPart> _parts = new();
        private int _current = -1;

        public bool? DialogResult { get; private set; }

        /// <summary>Raised when the wizard is closed, after its last part or when a part closes it.</summary>
        public event EventHandler? Finished;

        public BrandingResources? Resources { get; private set; }

        public IReadOnlyList<IWizardPart> Parts => this._parts;

        public IWizardPart? CurrentPart => this._current >= 0 && this._current < this._parts.Count ? this._parts[this._current] : null;

        public async Task StartAsync( BrandingResources resources, IEnumerable<IWizardProcess> processes )
        {
            this.Resources = resources;
            this._parts.Clear();

            foreach ( var process in processes.ToList() )
            {
                this._parts.AddRange( await process.GetPartsAsync( this ) );
            }

            this._current = -1;
            this.MoveNext();
        }

        public bool MoveNext()
        {
            if ( this._current + 1 >= this._parts.Count )
            {
                this.Close( true );
                return false;
            }

            this._current++;
            this.Content = this.CurrentPart;
            return true;
        }

        public void Close( bool result )
        {
            this.DialogResult = result;
            this.Content = null;
            this.Finished?.Invoke( this, EventArgs.Empty );
        }
    }
}
