/*
 * Decides whether a Roslyn symbol passes a PostSharp MulticastAttributes filter mask.
 * CompareAttributes dispatches on the symbol kind to a checker for that kind. Each checker first
 * tests accessibility through CompareAccess. It then requires the symbol to match at least one
 * selected flag in every flag pair it checks: static/instance, abstract/non-abstract,
 * virtual/non-virtual, or literal/non-literal. Properties have no checker of their own and are
 * judged by one of their accessors through the method checker.
 */
using Microsoft.CodeAnalysis;
using PostSharp.Extensibility;

namespace PostSharp.VisualStudio.SollaRen.Services;

public static class RoslynMulticastComparer
{
    /// <summary>
    /// Symbol kinds without a checker, such as namespaces, parameters or locals, fall to the
    /// default branch and always pass.
    /// </summary>
    public static bool CompareAttributes( MulticastAttributes acceptableAttributes, ISymbol symbol)
    {
        switch (symbol.Kind)
        {
            case SymbolKind.Method:
                return CompareMethodAttributes( acceptableAttributes, (IMethodSymbol) symbol);
            case SymbolKind.NamedType:
                return CompareTypeAttributes(acceptableAttributes, (INamedTypeSymbol) symbol);
            case SymbolKind.Property:
                return ComparePropertyAttributes( acceptableAttributes, (IPropertySymbol) symbol);
            case SymbolKind.Event:
                return CompareEventAttributes( acceptableAttributes, (IEventSymbol) symbol);
            case SymbolKind.Field:
                return CompareFieldAttributes( acceptableAttributes, (IFieldSymbol) symbol);
            default:
                return true;
        }
    }

    private static bool CompareMethodAttributes( MulticastAttributes acceptableAttributes, IMethodSymbol candidateMethod)
    {
        // The full mask returns at once. Any narrower mask goes through every test, and a pair
        // with neither flag set rejects every method. For example, a mask lacking both Static and
        // Instance matches no method at all.
        if ( acceptableAttributes == MulticastAttributes.All )
            return true;

        // The whole mask is passed on; CompareAccess reads only its visibility bits.
        var acceptableAccess = acceptableAttributes;

        var candidateAccess = candidateMethod.DeclaredAccessibility;

        if (CompareAccess(acceptableAccess, candidateAccess))
        {
            if ((acceptableAttributes & MulticastAttributes.Static) != 0 && candidateMethod.IsStatic ||
                (acceptableAttributes & MulticastAttributes.Instance) != 0 && !candidateMethod.IsStatic)
            {
                if ((acceptableAttributes & MulticastAttributes.Abstract) != 0 &&
                    candidateMethod.IsAbstract ||
                    (acceptableAttributes & MulticastAttributes.NonAbstract) != 0 &&
                    !candidateMethod.IsAbstract)
                {
                    // For example, Public | Instance | NonAbstract | Virtual without NonVirtual
                    // rejects a public, instance, non-abstract, non-virtual method here, after it
                    // has passed the earlier steps.
                    if ((acceptableAttributes & MulticastAttributes.Virtual) != 0 &&
                        candidateMethod.IsVirtual ||
                        (acceptableAttributes & MulticastAttributes.NonVirtual) != 0 &&
                        !candidateMethod.IsVirtual)
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Each visibility bit matches exactly one Roslyn Accessibility value; InternalOrProtected
    /// pairs with ProtectedOrInternal, which is C# protected internal. A member passes only if its
    /// own accessibility has its bit set. For example, Public | Private rejects an internal member.
    /// </summary>
    private static bool CompareAccess(MulticastAttributes acceptableAttributes, Accessibility candidateVisibility)
    {
        if ((acceptableAttributes & MulticastAttributes.Public) != 0 && candidateVisibility == Accessibility.Public ||
            (acceptableAttributes & MulticastAttributes.Protected) != 0 && candidateVisibility == Accessibility.Protected
            ||
            (acceptableAttributes & MulticastAttributes.Internal) != 0 && candidateVisibility == Accessibility.Internal
            ||
            (acceptableAttributes & MulticastAttributes.InternalOrProtected) != 0 && candidateVisibility == Accessibility.ProtectedOrInternal
            ||
            (acceptableAttributes & MulticastAttributes.Private) != 0 && candidateVisibility == Accessibility.Private)
        {
                return true;
        }

        return false;
    }

    private static bool CompareFieldAttributes( MulticastAttributes acceptableAttributes, IFieldSymbol candidateField)
    {
        if (acceptableAttributes == MulticastAttributes.All)
            return true;

        var acceptableAccess = acceptableAttributes;

        var candidateAccess = candidateField.DeclaredAccessibility;            

        if (CompareAccess(acceptableAccess, candidateAccess))
        {
            if ((acceptableAttributes & MulticastAttributes.Static) != 0 && candidateField.IsStatic ||
                (acceptableAttributes & MulticastAttributes.Instance) != 0 && !candidateField.IsStatic)
            {
                // Only const fields count as literal. Readonly and ordinary fields fall on the
                // NonLiteral side.
                var isConst = candidateField.IsConst;

                if ((acceptableAttributes & MulticastAttributes.Literal) != 0 && isConst ||
                    ((acceptableAttributes & MulticastAttributes.NonLiteral) != 0 && !isConst))
                {
                    return true;
                }
            }
        }

        return false;
    }

    private static bool CompareTypeAttributes( MulticastAttributes acceptableAttributes,
        INamedTypeSymbol candidateType)
    {
        if (acceptableAttributes == MulticastAttributes.All)
            return true;

        var acceptableAccess = acceptableAttributes;
        var candidateAccess = candidateType.DeclaredAccessibility;

        if (CompareAccess(acceptableAccess, candidateAccess))
        {
            // Only a static class counts as static. Structs, interfaces, enums and non-static
            // classes all need the Instance bit to pass.
            var isStatic = candidateType.TypeKind == TypeKind.Class &&
                            candidateType.IsStatic;

            if ((acceptableAttributes & MulticastAttributes.Static) != 0 && isStatic ||
                (acceptableAttributes & MulticastAttributes.Instance) != 0 && !isStatic)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Applies the same access, static, abstract and virtual tests as the method checker to the
    /// event's own modifiers. Unlike the method, field and type checkers, it has no early return
    /// for the full mask.
    /// </summary>
    private static bool CompareEventAttributes( MulticastAttributes acceptableAttributes, IEventSymbol candidateEvent)
    {
        var acceptableAccess = acceptableAttributes;
        var candidateAccess = candidateEvent.DeclaredAccessibility;

        if (CompareAccess(acceptableAccess, candidateAccess))
        {
            if ((acceptableAttributes & MulticastAttributes.Static) != 0 &&
                candidateEvent.IsStatic ||
                (acceptableAttributes & MulticastAttributes.Instance) != 0 &&
                !candidateEvent.IsStatic)
            {
                if ((acceptableAttributes & MulticastAttributes.Abstract) != 0 &&
                    candidateEvent.IsAbstract ||
                    (acceptableAttributes & MulticastAttributes.NonAbstract) != 0 &&
                    !candidateEvent.IsAbstract)
                {
                    if ((acceptableAttributes & MulticastAttributes.Virtual) != 0 &&
                        candidateEvent.IsVirtual ||
                        (acceptableAttributes & MulticastAttributes.NonVirtual) != 0 &&
                        !candidateEvent.IsVirtual)
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    private static bool ComparePropertyAttributes( MulticastAttributes acceptableAttributes,
        IPropertySymbol candidateProperty )
    {
        // The getter stands in for the whole property, and the setter is used only when there is
        // no getter. For example, a public property with a private setter is judged as public.
        var candidateMethod = candidateProperty.GetMethod ?? candidateProperty.SetMethod;

        // A property with neither accessor matches no mask, not even the full one.
        if ( candidateMethod == null )
            return false;

        return CompareMethodAttributes(acceptableAttributes, candidateMethod);
    }
}
