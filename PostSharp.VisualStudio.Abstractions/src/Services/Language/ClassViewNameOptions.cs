/*
 * Flags that combine by bitwise OR to shape the names built for the class view; each named option
 * owns its own bit, from bit 0 to bit 15, so any mix fits in the low 16 bits.
 */
using System;

namespace PostSharp.VisualStudio.Abstractions.Services.Language;

/// <summary>
/// Options of the names that <see cref="LanguageAdapter.GetClassViewName"/> builds.
/// </summary>
[Flags]
public enum ClassViewNameOptions
{
    /// <summary>
    /// Zero means no option is set, and HasFlag(None) is true for every value.
    /// </summary>
    None = 0,
    HideNamespaces = 1 << 0,
    ExcludeNamespace = 1 << 1,
    HideParameters = 1 << 2,
    OmitParameters = 1 << 3,
    HideParametersOfPropertiesAndFields = 1 << 4,
    WriteParametersAlways = 1 << 5,
    HideExplicitInterface = 1 << 6,
    ExplicitInterfaceImplementation = 1 << 7,
    Constructor = 1 << 8,
    CtorParenthesis = 1 << 9,
    ShowReturnType = 1 << 10,
    PreferComplexNames = 1 << 11,
    LeaveSpacesAfterCommas = 1 << 12,
    PrependSpacesAfterCommas = 1 << 13,
    PrependSpacesAfterCommasInMemberName = 1 << 14,
    Filtered = 1 << 15
}
