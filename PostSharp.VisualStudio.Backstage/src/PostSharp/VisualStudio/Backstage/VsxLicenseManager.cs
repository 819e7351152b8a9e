using PostSharp.Settings.Abstractions;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace PostSharp.VisualStudio.Backstage;

// VsxLicenseManager implements ILicenseManager for VSX.
internal class VsxLicenseManager : ILicenseManager
{
    // Declaring variables to store settings and base license managers.
    private readonly VsxSettingsServices _settings;
    /// <summary>
    /// Snapshot of the managers passed in; it never changes after construction, so the
    /// subscriptions below cover every entry.
    /// </summary>
    private readonly IImmutableList<ILicenseManager> _baseManagers;

    // Getter for the ISettingsServices instance.
    ISettingsServices ILicenseManager.Settings => this._settings;

    // Constructor to initialize the VsxLicenseManager instance.
    // The constructor takes a VsxSettingsServices and a collection of ILicenseManager instances.
    public VsxLicenseManager(VsxSettingsServices settings, IEnumerable<ILicenseManager> baseManagers)
    {
        this._settings = settings;
        this._baseManagers = ImmutableArray.ToImmutableArray(baseManagers);

        // Listen for changes in the base managers and propagate them to our own listeners.
        foreach (ILicenseManager baseManager in this._baseManagers)
        {
            // Subscriptions are never removed, so each base manager keeps this instance reachable
            // for as long as it lives.
            baseManager.Changed += this.OnChanged;
        }
    }

    // Getter to get the collection of ILicenseConfiguration instances.
    public IEnumerable<ILicenseConfiguration> UserLicenses => this._baseManagers.SelectMany(m => m.UserLicenses);

    // Getter to get the collection of ILicenseRegistrationManager instances.
    public IEnumerable<ILicenseRegistrationManager> RegistrationManagers => this._baseManagers.SelectMany(m => m.RegistrationManagers);

    // Event raised when any of the base managers changes.
    public event EventHandler<EventArgs>? Changed;

    // Method to load the user licenses for all the base managers.
    public void LoadUserLicenses()
    {
        foreach (ILicenseManager baseManager in this._baseManagers)
        {
            // Runs in list order; an exception from one manager stops the remaining ones from
            // loading.
            baseManager.LoadUserLicenses();
        }
    }

    // Method to handle when any changes happen in the base managers.
    private void OnChanged(object? sender, EventArgs e)
    {
        // The original sender is passed on, so listeners see which base manager changed rather
        // than this instance.
        this.Changed?.Invoke(sender, e);
    }
}
