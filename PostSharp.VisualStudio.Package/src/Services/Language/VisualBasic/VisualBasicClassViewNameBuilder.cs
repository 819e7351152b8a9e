/*
 * Builds Visual Basic spellings of Class View names on top of ClassViewNameBuilderBase. The base
 * class composes each name, and this class supplies VB tables through overridden properties:
 * operator symbols, keyword aliases for System types and a backing-field pattern. It then edits
 * the built text. Generic brackets become "(Of ...)", ref and out become ByRef, array brackets
 * become "()", constructors are named New, and operators are written as "Operator X" or
 * "Widening/Narrowing Operator CType". The text replacements act on the whole StringBuilder, not
 * only on what the current call appended.
 */
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.Model.Code;
using PostSharp.VisualStudio.Abstractions.Services.Language;
using System;
using System.Collections.Immutable;
using System.Text;
using System.Text.RegularExpressions;

namespace PostSharp.VisualStudio.Package.Services.Language.VisualBasic
{
    /// <summary>
    /// Methods that build "class view" <see cref="string"/>s for members of a Visual Basic class, required by the Class View of Visual Studio.
    /// </summary>
    [Immutable]
    internal class VisualBasicClassViewNameBuilder : ClassViewNameBuilderBase
    {
        /// <summary>
        /// Passed as the parameter-list bracket pair for constructors only. The operator paths use
        /// the base Parenthesis property instead.
        /// </summary>
        private static readonly char[] _parenthesis = new[] { '(', ')' };

        #region Operators

        /// <summary>
        /// Several semantics share one symbol, so this table is only read from semantic to symbol.
        /// For example, both LogicalAnd and ArithmeticAnd give "And", and both LogicalNot and
        /// OnesComplement give "Not". Widening and Narrowing are prefixes placed before "Operator
        /// CType". Semantics missing here are named like ordinary methods.
        /// </summary>
        private static readonly ImmutableDictionary<OperatorSemantic, string> _operatorsSemanticToSymbol =
            new System.Collections.Generic.Dictionary<OperatorSemantic, string>
            {
                { OperatorSemantic.Addition, "+" },
                { OperatorSemantic.Subtraction, "-" },
                { OperatorSemantic.Multiply, "*" },
                { OperatorSemantic.Division, "/" },
                { OperatorSemantic.Modulus, "Mod" },
                { OperatorSemantic.ArithmeticExclusiveOr, "Xor" },
                { OperatorSemantic.ArithmeticAnd, "And" },
                { OperatorSemantic.ArithmeticOr, "Or" },
                { OperatorSemantic.LogicalAnd, "And" },
                { OperatorSemantic.LogicalOr, "Or" },
                { OperatorSemantic.Assign, "=" },
                { OperatorSemantic.LeftShift, "<<" },
                { OperatorSemantic.RightShift, ">>" },
                { OperatorSemantic.Equality, "=" },
                { OperatorSemantic.GreaterThan, ">" },
                { OperatorSemantic.LessThan, "<" },
                { OperatorSemantic.Inequality, "<>" },
                { OperatorSemantic.GreaterThanOrEqual, ">=" },
                { OperatorSemantic.LessThanOrEqual, "<=" },
                { OperatorSemantic.MemberAccess, "." },
                { OperatorSemantic.RightShiftAssignment, ">>=" },
                { OperatorSemantic.MultiplicationAssignment, "*=" },
                { OperatorSemantic.PointerToMemberIndirection, "." },
                { OperatorSemantic.SubtractionAssignment, "-=" },
                { OperatorSemantic.LeftShiftAssignment, "<<=" },
                { OperatorSemantic.AdditionAssignment, "+=" },
                { OperatorSemantic.Comma, "," },
                { OperatorSemantic.DivisionAssignment, "/=" },
                { OperatorSemantic.UnaryNegation, "-" },
                { OperatorSemantic.UnaryPlus, "+" },
                { OperatorSemantic.LogicalNot, "Not" },
                { OperatorSemantic.True, "True" },
                { OperatorSemantic.False, "False" },
                { OperatorSemantic.AddressOf, "AddressOf" },
                { OperatorSemantic.OnesComplement, "Not" },
                { OperatorSemantic.ImplicitConversion, "Widening" },
                { OperatorSemantic.ExplicitConversion, "Narrowing" },
            }.ToImmutableDictionary();

        protected override ImmutableDictionary<OperatorSemantic, string> OperatorsSemanticToSymbol => _operatorsSemanticToSymbol;

        #endregion

        #region Direct types

        protected override ImmutableDictionary<string, string> DirectTypeAliases => _directTypeAliases;

        /// <summary>
        /// Exposed to the base builder through DirectTypeAliases, so, for example, "System.Int32"
        /// is shown as "Integer" and "System.UInt16" as "UShort".
        /// </summary>
        private static readonly ImmutableDictionary<string, string> _directTypeAliases =
            new System.Collections.Generic.Dictionary<string, string>
            {
                { "System.SByte", "SByte" },
                { "System.Byte", "Byte" },
                { "System.Int16", "Short" },
                { "System.UInt16", "UShort" },
                { "System.Char", "Char" },
                { "System.Int32", "Integer" },
                { "System.UInt32", "UInteger" },
                { "System.Int64", "Long" },
                { "System.UInt64", "ULong" },
                { "System.Single", "Single" },
                { "System.Double", "Double" },
                { "System.Decimal", "Decimal" },
                { "System.Boolean", "Boolean" },
                { "System.Object", "Object" },
                { "System.String", "String" },
            }.ToImmutableDictionary();

        #endregion

        #region Properties

        protected override Regex PropertyBackingFieldRegex => _propertyBackingFieldRegex;

        /// <summary>
        /// Captures the word characters after an underscore as "property", so "_Name" yields
        /// "Name". The pattern is unanchored, so "m_Value" also matches and yields "Value".
        /// </summary>
        private static readonly Regex _propertyBackingFieldRegex = new( @"_(?<property>\w+)" );

        #endregion

        /// <summary>
        /// The type part comes from the base builder. Then ".New" and the parameters follow, with
        /// CtorParenthesis added to the caller's options.
        /// </summary>
        protected override void BuildClassViewName( StringBuilder stringBuilder, ConstructorDeclarationInfo constructor,
            ClassViewNameOptions options )
        {
            base.BuildClassViewName( stringBuilder, constructor.DeclaringType, options );
            stringBuilder.Append( '.' );
            stringBuilder.Append( "New" );
            BuildClassViewParameterName( stringBuilder, constructor.GetParameters(),
                options | ClassViewNameOptions.CtorParenthesis, _parenthesis );
        }

        protected override string GetAccessorName( AccessorDeclarationInfo accessor )
        {
            // The accessor's name is the text of its Semantic enum member.
            return accessor.Semantic.ToString();
        }

        public override void BuildClassViewName( StringBuilder stringBuilder, DeclarationInfo declaration,
            ClassViewNameOptions options )
        {
            base.BuildClassViewName( stringBuilder, declaration, options );

            // For example, "List<Integer>" becomes "List(Of Integer)". Every '<' and '>' already
            // in the builder is rewritten, including text appended before this call.
            stringBuilder.Replace( "<", "(Of " );
            stringBuilder.Replace( ">", ")" );
        }

        protected override void BuildClassViewName( StringBuilder stringBuilder, MethodDeclarationInfo method,
            ClassViewNameOptions options )
        {
            base.BuildClassViewName( stringBuilder, method, options );

            // Plain text replacement: "ref Integer" becomes "ByRef Integer" and "Integer[]"
            // becomes "Integer()".
            stringBuilder.Replace( "out ", "ByRef " );
            stringBuilder.Replace( "ref ", "ByRef " );
            stringBuilder.Replace( "[]", "()" );
        }

        protected override void BuildClassViewName( StringBuilder stringBuilder, OperatorDeclarationInfo @operator,
            ClassViewNameOptions options )
        {
            // An operator with no VB symbol is named as an ordinary method, so it also gets the
            // ByRef and "()" rewriting.
            if ( !OperatorsSemanticToSymbol.TryGetValue( @operator.Semantic, out var operatorString ) )
            {
                this.BuildClassViewName( stringBuilder, (MethodDeclarationInfo) @operator, options );
                return;
            }

            // Uses the declaring type's FullName directly, not the base type-name builder.
            stringBuilder.Append( @operator.DeclaringType.FullName );
            stringBuilder.Append( '.' );

            // Conversion is a bit mask, so any semantic that shares a bit with it takes this path.
            // For example, ImplicitConversion gives "Ns.T.Widening Operator CType(...)". This
            // branch always writes the parameters, even when OmitParameters is set.
            if ( (OperatorSemantic.Conversion & @operator.Semantic) != 0 )
            {
                // Conversion operator.
                stringBuilder.Append( OperatorsSemanticToSymbol[@operator.Semantic] );
                stringBuilder.Append( " Operator CType" );
                BuildClassViewParameterName( stringBuilder, @operator.GetParameters(), options: options,
                    parenthesis: Parenthesis );
            }
            else
            {
                stringBuilder.Append( "Operator " );
                stringBuilder.Append( OperatorsSemanticToSymbol[@operator.Semantic] );

                if ( (options & ClassViewNameOptions.ExplicitInterfaceImplementation) != 0 )
                {
                    // The builder already holds the type and operator symbol when this throws, so
                    // the caller's StringBuilder is left partly written.
                    throw new NotSupportedException();
                }

                // With OmitParameters set, Addition yields just "Ns.T.Operator +".
                if ( (options & ClassViewNameOptions.OmitParameters) == 0 )
                {
                    BuildClassViewParameterName( stringBuilder, @operator.GetParameters(), options: options,
                        parenthesis: Parenthesis );
                }
            }
        }
    }
}
