/*
 * Builds the C# display names that a class-view style listing shows for declarations, by
 * overriding hooks of the shared base builder. Each override appends to the caller's
 * StringBuilder, usually by letting the base implementation write the declaring type or the member
 * and then adding or rewriting C# syntax for constructors, indexers, finalizers and operators. The
 * base builder also reads the static tables exposed through protected properties: C# keyword
 * aliases for primitive types, the operator-to-token map and the backing-field pattern. All state
 * is static and read-only.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using PostSharp.Constraints;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.Model.Code;
using PostSharp.VisualStudio.Abstractions.Services.Language;
using PostSharp.VisualStudio.Abstractions.Utils;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Text.RegularExpressions;

namespace PostSharp.VisualStudio.Package.Services.Language.CSharp;

/// <summary>
/// Converts C# <see cref="DeclarationInfo"/> instances to strings using <see cref="BuildClassViewName(StringBuilder, DeclarationInfo, ClassViewNameOptions)"/>.
/// </summary>
[Immutable]
internal class CSharpClassViewNameBuilder : ClassViewNameBuilderBase
{
    /// <summary>
    /// Delimiters passed to BuildClassViewParameterName: parentheses for constructor and operator
    /// parameter lists, brackets for indexer parameters.
    /// </summary>
    private static readonly char[] _parenthesis = { '(', ')' };
    private static readonly char[] _brackets = { '[', ']' };

    /// <summary>
    /// Maps operator semantics to C# tokens. The conversion semantics map to the keywords
    /// "implicit" and "explicit", which the operator override writes before " operator". Several
    /// semantics share a token, such as Subtraction and UnaryNegation both giving "-".
    /// </summary>
    private static readonly ImmutableDictionary<OperatorSemantic, string> _operatorsSemanticToSymbol = new Dictionary<OperatorSemantic, string>
    {
        [OperatorSemantic.Addition] = "+",
        [OperatorSemantic.Subtraction] = "-",
        [OperatorSemantic.Multiply] = "*",
        [OperatorSemantic.Division] = "/",
        [OperatorSemantic.Modulus] = "%",
        [OperatorSemantic.ExclusiveOr] = "^",
        [OperatorSemantic.BitwiseAnd] = "&",
        [OperatorSemantic.BitwiseOr] = "|",
        [OperatorSemantic.LogicalAnd] = "&&",
        [OperatorSemantic.LogicalOr] = "||",
        [OperatorSemantic.Assignment] = "=",
        [OperatorSemantic.LeftShift] = "<<",
        [OperatorSemantic.RightShift] = ">>",
        [OperatorSemantic.Equality] = "==",
        [OperatorSemantic.GreaterThan] = ">",
        [OperatorSemantic.LessThan] = "<",
        [OperatorSemantic.Inequality] = "!=",
        [OperatorSemantic.GreaterThanOrEqual] = ">=",
        [OperatorSemantic.LessThanOrEqual] = "<=",
        [OperatorSemantic.MemberSelection] = ".",
        [OperatorSemantic.RightShiftAssignment] = ">>=",
        [OperatorSemantic.MultiplicationAssignment] = "*=",
        [OperatorSemantic.PointerToMemberOperator] = "->",
        [OperatorSemantic.SubtractionAssignment] = "-=",
        [OperatorSemantic.ExclusiveOrAssignment] = "^=",
        [OperatorSemantic.LeftShiftAssignment] = "<<=",
        [OperatorSemantic.ModulusAssignment] = "%=",
        [OperatorSemantic.AdditionAssignment] = "+=",
        [OperatorSemantic.BitwiseAndAssignment] = "&=",
        [OperatorSemantic.BitwiseOrAssignment] = "|=",
        [OperatorSemantic.Comma] = ",",
        [OperatorSemantic.DivisionAssignment] = "/=",
        [OperatorSemantic.Decrement] = "--",
        [OperatorSemantic.Increment] = "++",
        [OperatorSemantic.UnaryNegation] = "-",
        [OperatorSemantic.UnaryPlus] = "+",
        [OperatorSemantic.LogicalNot] = "!",
        [OperatorSemantic.True] = "true",
        [OperatorSemantic.False] = "false",
        [OperatorSemantic.AddressOf] = "&",
        [OperatorSemantic.OnesComplement] = "~",
        [OperatorSemantic.PointerDereference] = "*",
        [OperatorSemantic.Implicit] = "implicit",
        [OperatorSemantic.Explicit] = "explicit"
    }
        .ToImmutableDictionary();

    /// <summary>
    /// Matches compiler-generated auto-property backing field names such as
    /// "&lt;Count&gt;k__BackingField", capturing "Count" in the "property" group.
    /// </summary>
    private static readonly Regex _propertyBackingFieldRegex = new("<(?<property>\\w+)>k__BackingField");

    /// <summary>
    /// Keyed by CLR full name, so "System.Int32" is shown as "int" and "System.String" as "string".
    /// </summary>
    private static readonly ImmutableDictionary<string, string> _directTypeAliases =
        new Dictionary<string, string>
        {
            [typeof(sbyte).FullName] = "sbyte",
            [typeof(byte).FullName] = "byte",
            [typeof(short).FullName] = "short",
            [typeof(ushort).FullName] = "ushort",
            [typeof(char).FullName] = "char",
            [typeof(int).FullName] = "int",
            [typeof(uint).FullName] = "uint",
            [typeof(long).FullName] = "long",
            [typeof(ulong).FullName] = "ulong",
            [typeof(float).FullName] = "float",
            [typeof(double).FullName] = "double",
            [typeof(decimal).FullName] = "decimal",
            [typeof(bool).FullName] = "bool",
            [typeof(object).FullName] = "object",
            [typeof(string).FullName] = "string",
        }.ToImmutableDictionary();

    protected override string GetAccessorName(AccessorDeclarationInfo accessor)
        => accessor.Semantic.ToString().ToLowerInvariant();

    protected override void BuildClassViewName(StringBuilder stringBuilder, ConstructorDeclarationInfo constructor, ClassViewNameOptions options)
    {
        // A constructor is written as the declaring type followed by that type's short name,
        // mirroring C# source, rather than by its member name.
        var shortName = NameUtils.GetShortTypeName(constructor.DeclaringType.FullName);

        base.BuildClassViewName(stringBuilder, constructor.DeclaringType, options);
        stringBuilder.Append('.');
        stringBuilder.Append(shortName);

        // The Constructor flag is added to the caller's options only for this parameter list.
        BuildClassViewParameterName(stringBuilder, constructor.GetParameters(), options | ClassViewNameOptions.Constructor, _parenthesis);
    }

    protected override void BuildClassViewName(StringBuilder stringBuilder, PropertyDeclarationInfo property, ClassViewNameOptions options)
    {
        // A property named "Item" is treated as the indexer and shown as "Type.this[...]" instead
        // of by its member name.
        if (property.MemberName == "Item")
        {
            base.BuildClassViewName(stringBuilder, property.DeclaringType, options);
            stringBuilder.Append(".this");

            // When HideParametersOfPropertiesAndFields is set, the indexer ends at "Type.this"
            // with no brackets.
            if ((options & ClassViewNameOptions.HideParametersOfPropertiesAndFields) == 0)
                BuildClassViewParameterName(stringBuilder, property.GetParameters(), options, _brackets);
        }
        else
        {
            base.BuildClassViewName(stringBuilder, property, options);
        }
    }

    protected override void BuildClassViewName(StringBuilder stringBuilder, MethodDeclarationInfo method, ClassViewNameOptions options)
    {
        base.BuildClassViewName(stringBuilder, method, options);

        if (method.MemberName == "Finalize")
        {
            // Replace acts on the whole StringBuilder, including any text appended before this
            // call, and rewrites every ".Finalize" in it. If the base writes "N.Widget.Finalize",
            // the result is "N.Widget.~" followed by the short type name.
            stringBuilder.Replace(
                ".Finalize",
                ".~" + NameUtils.GetShortTypeName(method.DeclaringType.FullName));
        }
    }

    protected override ImmutableDictionary<OperatorSemantic, string> OperatorsSemanticToSymbol
        => _operatorsSemanticToSymbol;

    protected override void BuildClassViewName(StringBuilder stringBuilder, OperatorDeclarationInfo @operator, ClassViewNameOptions options)
    {
        // The declaring type's full name is appended as is, without going through the base
        // type-name builder.
        stringBuilder.Append(@operator.DeclaringType.FullName);
        stringBuilder.Append('.');

        // Conversion operators are shown as "implicit operator ReturnType (...Parameters...)",
        // other operators as "operator TheOperatorSymbol(...Parameters...)".
        if ((@operator.Semantic & OperatorSemantic.ConversionOperatorMask) != 0)
        {
            stringBuilder.Append(OperatorsSemanticToSymbol[@operator.Semantic]);
            stringBuilder.Append(" operator");

            // With ShowReturnType, the source parameter and the target conversion type are put
            // into one list, so both appear inside the parentheses, source first.
            if ((options & ClassViewNameOptions.ShowReturnType) != 0)
            {
                var parameters = new[]
                {
                    @operator.GetParameters()[0],
                    @operator.ConversionTypeName
                };

                stringBuilder.Append(' ');
                BuildClassViewParameterName(stringBuilder, parameters, options, _parenthesis);
            }
            else if ((options & ClassViewNameOptions.Filtered) == 0)
            {
                stringBuilder.Append(' ');
                BuildClassViewTypeName(
                    stringBuilder,
                    @operator.ConversionTypeName,
                    options,
                    DirectTypeAliases);

                stringBuilder.Append(' ');
                BuildClassViewParameterName(stringBuilder, @operator.GetParameters(), options, _parenthesis);
            }
        }
        else
        {
            // Other operators have no space before the parameter list, so Addition gives
            // "Type.operator +(...)". A semantic missing from the table makes the indexer throw
            // KeyNotFoundException.
            stringBuilder.Append("operator ");
            stringBuilder.Append(OperatorsSemanticToSymbol[@operator.Semantic]);

            BuildClassViewParameterName(stringBuilder, @operator.GetParameters(), options, _parenthesis);
        }
    }

    protected override ImmutableDictionary<string, string> DirectTypeAliases => _directTypeAliases;

    protected override Regex PropertyBackingFieldRegex => _propertyBackingFieldRegex;
}
