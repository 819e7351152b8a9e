/*
 * Merges the user settings of several products into one. The list is copied once. Each property
 * read collects the values of all products and gives the shared value, or a fallback. Each write,
 * refresh or device-id reset goes to every product in list order. Change events from any product
 * are raised again with this object as the sender.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Linq;
using PostSharp.Settings.Abstractions;

namespace PostSharp.VisualStudio.Backstage;

/// <summary>
/// The user settings of both products as one: a value reads as the common value, or as undecided when
/// the products differ, and a change is made in every product.
/// </summary>
internal class VsxUserSettings : IUserSettings
{
    private readonly IImmutableList<IUserSettings> _settings;

    public VsxUserSettings( IEnumerable<IUserSettings> settings )
    {
        // Copying to an immutable array means later changes to the caller's sequence do not change
        // which settings are merged.
        this._settings = settings.ToImmutableArray();

        foreach ( var s in this._settings )
        {
            // The product's event args are forwarded unchanged, so handlers see the property name
            // but cannot tell which product changed.
            s.PropertyChanged += ( _, e ) => this.PropertyChanged?.Invoke( this, e );
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private T Common<T>( Func<IUserSettings, T> get, T undecided )
    {
        var values = this._settings.Select( get ).Distinct().ToList();

        // Distinct collapses equal values, so one value left means all products agree: Default and
        // Default give Default, while Default and another action give the fallback. With no
        // products the list is empty, and the fallback is returned.
        return values.Count == 1 ? values[0] : undecided;
    }

    /// <summary>
    /// Applies the action to each product in order; an exception stops the loop, so products later
    /// in the list are left unchanged.
    /// </summary>
    private void SetAll( Action<IUserSettings> set )
    {
        foreach ( var s in this._settings )
        {
            set( s );
        }
    }

    public AbstractReportingAction UsageReportingAction
    {
        get => this.Common( s => s.UsageReportingAction, AbstractReportingAction.Default );
        set => this.SetAll( s => s.UsageReportingAction = value );
    }

    public AbstractReportingAction ExceptionReportingAction
    {
        get => this.Common( s => s.ExceptionReportingAction, AbstractReportingAction.Default );
        set => this.SetAll( s => s.ExceptionReportingAction = value );
    }

    public AbstractReportingAction PerformanceProblemReportingAction
    {
        get => this.Common( s => s.PerformanceProblemReportingAction, AbstractReportingAction.Default );
        set => this.SetAll( s => s.PerformanceProblemReportingAction = value );
    }

    public bool? WarnAboutSubscriptionExpiration
    {
        // null is the fallback, so a nullable flag reads null both when the products disagree and
        // when none has a value.
        get => this.Common( s => s.WarnAboutSubscriptionExpiration, null );
        set => this.SetAll( s => s.WarnAboutSubscriptionExpiration = value );
    }

    public bool? WarnAboutLicenseExpiration
    {
        get => this.Common( s => s.WarnAboutLicenseExpiration, null );
        set => this.SetAll( s => s.WarnAboutLicenseExpiration = value );
    }

    /// <summary>
    /// Not merged by Common: the names are joined in list order, so names X and Y give "X and Y".
    /// </summary>
    public string AffectedProductNames => string.Join( " and ", this._settings.Select( s => s.AffectedProductNames ) );

    public bool? WelcomePageOpened
    {
        get => this.Common( s => s.WelcomePageOpened, null );
        set => this.SetAll( s => s.WelcomePageOpened = value );
    }

    public void Refresh() => this.SetAll( s => s.Refresh() );

    public void ResetDeviceId() => this.SetAll( s => s.ResetDeviceId() );
}
